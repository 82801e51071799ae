// Placeholder for the player entry point of the Xcode project.
int main(int argc, const char* argv[]) { return 0; }
