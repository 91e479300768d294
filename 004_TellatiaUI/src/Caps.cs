namespace Tellatia.UI
{
	// The one casing policy, read by the text-bearing components.
	// Upper-cased at the text boundary; null and empty become empty.
	internal static class Caps
	{
		public static string Apply(string value)
		{
			// Culture-invariant upper-casing gives the same result under every locale.
			return string.IsNullOrEmpty(value) ? string.Empty : value.ToUpperInvariant();
		}
	}
}
