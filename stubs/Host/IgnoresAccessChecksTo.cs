// Stand-in for the MAUI Windows platform: lets the emitted PickedFile override Essentials'
// internal PlatformOpenReadAsync (the runtime honours this attribute by name).
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
{
    public string AssemblyName { get; } = assemblyName;
}
