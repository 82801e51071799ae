/*
 * Typed plist value nodes. Each subclass holds one value in a public field, and the dictionary
 * node maps string keys to child nodes.
 */
using System;
using System.Collections.Generic;

namespace UnityEditor.iOS.Xcode.Custom
{
    public class PlistElementString : PlistElement
    {
        public string value;
        public PlistElementString(string v) {value = v;}
    }

    public class PlistElementInteger : PlistElement
    {
        public int value;
        public PlistElementInteger(int v) {value = v;}
    }

    public class PlistElementReal : PlistElement
    {
        public float value;
        public PlistElementReal(float v) {value = v;}
    }

    public class PlistElementBoolean : PlistElement
    {
        public bool value;
        public PlistElementBoolean(bool v) {value = v;}
    }

    public class PlistElementDate : PlistElement
    {
        public DateTime value;
        public PlistElementDate(DateTime date) {value = date;}
    }

    public class PlistElementDict : PlistElement
    {
        /// <summary>
        /// A SortedDictionary keeps entries ordered by key, so enumeration order does not depend on
        /// insertion order.
        /// </summary>
        SortedDictionary<string, PlistElement> m_PrivateValue = new SortedDictionary<string, PlistElement>();

        public PlistElementDict() {}

        public IDictionary<string, PlistElement> values
        {
            get { return m_PrivateValue; }
        }

        /// <summary>
        /// The getter returns null for a missing key instead of throwing; the setter adds or
        /// replaces.
        /// </summary>
        public PlistElement this[string key]
        {
            get
            {
                if (values.ContainsKey(key))
                    return values[key];
                else
                    return null;
            }
            set
            {
                values[key] = value;
            }
        }

        /// <summary>
        /// Each setter replaces whatever value is already under the key, whatever its type.
        /// </summary>
        public void SetInteger(string key, int val) {values[key] = new PlistElementInteger(val);}
        public void SetString(string key, string val) {values[key] = new PlistElementString(val);}
        public void SetBoolean(string key, bool val) {values[key] = new PlistElementBoolean(val);}
        public void SetDate(string key, DateTime val) {values[key] = new PlistElementDate(val);}
        public void SetReal(string key, float val) {values[key] = new PlistElementReal(val);}
        /// <summary>
        /// The new node is stored first and then returned, so callers fill it in place after
        /// insertion; any existing entry under the key is replaced.
        /// </summary>
        public PlistElementArray CreateArray(string key) { var v = new PlistElementArray(); values[key] = v; return v; }
        public PlistElementDict CreateDict(string key) { var v = new PlistElementDict(); values[key] = v; return v; }
    }
}
