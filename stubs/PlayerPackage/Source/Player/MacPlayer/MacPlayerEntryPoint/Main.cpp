// Placeholder for the server player entry point of the Xcode project.
int main(int argc, const char* argv[]) { return 0; }
