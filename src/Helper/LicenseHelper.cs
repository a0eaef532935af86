using DeployLX.Licensing.v5;

namespace MitaNix.PeopleMinder.Helper
{
	/// <summary>
	/// Validates the program's licence through the licensing runtime.
	/// </summary>
	public class LicenseHelper
	{
		/// <summary>
		/// Printed in the no-licence message.
		/// </summary>
		public const string SupportContact = "support@northwindlabs.example";

		/// <summary>
		/// Throws NoLicenseException when no valid licence is registered.
		/// </summary>
		public void Required()
		{
			LicenseValidator.Validate(typeof(Program), false);
		}

		/// <summary>
		/// Asks the licensing runtime to show the registration form again.
		/// </summary>
		public void ReShowRegistrationForm()
		{
			LicenseValidator.Validate(typeof(Program), true);
		}
	}
}
