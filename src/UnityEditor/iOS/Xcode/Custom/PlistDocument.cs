/*
 * An XML property list read into the typed nodes of PlistElement.cs and written back, with the
 * XML declaration, the plist DOCTYPE and <plist version="1.0">. Parsing and writing are
 * plist-cil's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode.Custom
{
    /// <summary>
    /// Carries no members; FromPlist and ToPlist tell the node kinds apart only by runtime type, so
    /// a new kind needs a case in both.
    /// </summary>
    public class PlistElement {}

    public class PlistElementArray : PlistElement
    {
        public List<PlistElement> values = new List<PlistElement>();

        public PlistElementDict AddDict() { var v = new PlistElementDict(); values.Add(v); return v; }
        public void AddString(string val) { values.Add(new PlistElementString(val)); }
    }

    public class PlistDocument
    {
        public PlistElementDict root = new PlistElementDict();

        public void ReadFromString(string text)
        {
            // The cast requires the top level to be a dictionary, and any other root throws
            // InvalidCastException; the text goes through UTF-8 bytes because the parser takes
            // bytes.
            root = (PlistElementDict)FromPlist(PropertyListParser.Parse(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The output is always XML, whatever form was read.
        /// </summary>
        public string WriteToString() => ToPlist(root).ToXmlPropertyList();

        static PlistElement FromPlist(NSObject obj)
        {
            switch (obj)
            {
                case NSDictionary dict:
                    var element = new PlistElementDict();
                    foreach (var entry in dict)
                        element[entry.Key] = FromPlist(entry.Value);
                    return element;
                case NSArray array:
                    // Each item is converted recursively, keeping the array's order.
                    return new PlistElementArray { values = array.Select(FromPlist).ToList() };
                // The order of these cases matters: plist-cil keeps booleans as NSNumber too, so
                // the boolean test comes first, then the integer test, and any other number, such
                // as 2.5, falls through to the real case.
                case NSNumber number when number.isBoolean():
                    return new PlistElementBoolean(number.ToBool());
                case NSNumber number when number.isInteger():
                    return new PlistElementInteger(number.ToInt());
                case NSNumber number:
                    return new PlistElementReal(number.floatValue());
                case NSDate date:
                    return new PlistElementDate(date.Date);
                default:
                    // Anything not matched above must be an NSString, so other kinds, such as
                    // NSData, throw InvalidCastException here.
                    return new PlistElementString(((NSString)obj).Content);
            }
        }

        static NSObject ToPlist(PlistElement element)
        {
            switch (element)
            {
                case PlistElementDict dict:
                    var result = new NSDictionary();
                    foreach (var entry in dict.values)
                        result.Add(entry.Key, ToPlist(entry.Value));
                    return result;
                case PlistElementArray array:
                    return new NSArray(array.values.Select(ToPlist).ToArray());
                case PlistElementBoolean boolean:
                    return new NSNumber(boolean.value);
                case PlistElementInteger integer:
                    return new NSNumber(integer.value);
                case PlistElementReal real:
                    return new NSNumber(real.value);
                case PlistElementDate date:
                    return new NSDate(date.value);
                default:
                    // Any node other than the kinds above must be a PlistElementString, or the
                    // cast throws.
                    return new NSString(((PlistElementString)element).value);
            }
        }
    }
}
