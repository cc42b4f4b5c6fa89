/*
 * Holds string key names used under the Database namespace. Each value matches its constant's name
 * except FileIv, so look up values here rather than assuming the two always agree.
 */
namespace LensControlService.Interfaces.Database
{
	public sealed class Keys
	{
		public const string TenantId = "TenantId";
		public const string LensEnvironment = "LensEnvironment";
		public const string SocketPortNumber = "SocketPortNumber";
		public const string OnboardingStatus = "OnboardingStatus";
		public const string SettingsGroup = "SettingsGroup";
		public const string AssignedHub = "AssignedHub";
		public const string ReleaseChannel = "ReleaseChannel";
		public const string ValnenexLensRoomInstaller = "ValnenexLensRoomInstaller";
		public const string LensDesktopInstaller = "LensDesktopInstaller";
		public const string StandaloneDFUInstaller = "StandaloneDFUInstaller";
		public const string GraphQlSecrets = "GraphQlSecrets";
		public const string DeviceId = "DeviceId";
		/// <summary>
		/// This value is lowercase and dotted, unlike every other key here, which repeats its
		/// constant name exactly.
		/// </summary>
		public const string FileIv = "file.iv";
		public const string TPM = "TPM";
	}
}
