// STAND-IN: this is not the commercial DeployLX Licensing v5 runtime, which no package registry
// serves. It holds only what PeopleMinder calls. It has no licence store, key, form or setting,
// and every validation is refused with NoLicenseException.
using System;

namespace DeployLX.Licensing.v5
{
	/// <summary>
	/// Thrown when no valid licence is found for the type being validated.
	/// </summary>
	public class NoLicenseException : Exception
	{
		public NoLicenseException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// The licence validation entry point.
	/// </summary>
	public static class LicenseValidator
	{
		/// <summary>
		/// Validates the licence of the given type. Where showRegistrationForm is set, the
		/// registration form would be shown again. This stand-in always refuses.
		/// </summary>
		public static void Validate(Type licensedType, bool showRegistrationForm)
		{
			throw new NoLicenseException(string.Format("No valid license was found for {0}. This licensing runtime is a stand-in that refuses every validation.", licensedType.FullName));
		}
	}
}
