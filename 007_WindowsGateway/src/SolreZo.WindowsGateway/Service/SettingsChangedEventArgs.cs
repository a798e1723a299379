using System;

namespace SolreZo.WindowsGateway
{
	/// <summary>
	/// Event arguments used when the settings of the gateway changed.
	/// </summary>
	public class SettingsChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the new settings of the gateway.
		/// </summary>
		public WindowsGatewaySettings Settings { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="SettingsChangedEventArgs"/> class.
		/// </summary>
		/// <param name="newSettings">The new settings of the gateway.</param>
		public SettingsChangedEventArgs(WindowsGatewaySettings newSettings)
		{
			// The reference is stored without a null check and, with a private setter, stays fixed
			// after construction.
			Settings = newSettings;
		}
	}
}
