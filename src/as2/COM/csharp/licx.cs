/// <summary>
/// Holds one internal string constant that the assembly can read at compile time.
/// </summary>
internal static class licx
{
	internal const string RuntimeLicense = "RUNTIME_LICENSE_PLACEHOLDER";
}
