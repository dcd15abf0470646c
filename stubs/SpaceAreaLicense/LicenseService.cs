/*
 * Stand-in for the licence engine SpaceAreaLicense.exe, which is outside code with a licence
 * server behind it. This stand-in has no licence server and refuses every activation; it holds
 * only the members that the activator reaches by reflection.
 */
namespace SpaceAreaLicense
{
	public class LicenseService
	{
		private readonly string productCode;

		public LicenseService(string productCode)
		{
			this.productCode = productCode;
		}

		public ActivationResult Activate(string username, string password)
		{
			// The message names the details that reached it, so a caller can see what was passed on.
			return new ActivationResult(false, "No licence server answered for user " + username + " and product " + productCode + ".");
		}
	}

	public class ActivationResult
	{
		public ActivationResult(bool valid, string message)
		{
			Valid = valid;
			Message = message;
		}

		public bool Valid { get; private set; }

		public string Message { get; private set; }
	}
}
