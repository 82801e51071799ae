// Placeholder for the C++ that il2cpp generates.
void Assembly_CSharp() {}
