/// <summary>
/// Fixed download URL, expected SHA-256 and exact byte size of the engine that InstallEngine
/// verifies.
/// </summary>
internal static class RuntimeRelease {
    internal const string ArchiveUrl = "https://game-updates.example/sunbreak/windows-runtime-78ccc576e8f8bffd.zip";
    internal const string EngineSha256 = "78ccc576e8f8bffd7ef6ad6f36ebd72a41e609a1052225a55b3407c96ea84065";
    internal const int EngineSize = 96725504;
}
