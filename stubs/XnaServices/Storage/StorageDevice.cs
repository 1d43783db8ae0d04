// Stand-in for XNA 4.0's Microsoft.Xna.Framework.Storage. The game only imports the namespace
// (its save file goes through the engine's Storage, a plain file), so the namespace holds just
// the device type, which nothing here creates.
namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        StorageDevice() { }
    }
}
