using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Design;

namespace AspMap {
	/// <summary>
	/// The class provides methods for registering your AspMap license.
	/// </summary>
	public class License {
		private License() {
		}
		
		/// <summary>
		/// Registers the runtime license key.
		/// </summary>
		/// <param name="key">Runtime license key</param>
		public static void SetLicenseKey(string key) {
			// Any exception from creating the map or setting the key is swallowed, so the caller
			// gets no sign of failure.
			try {
				Map tmp = new Map();
				tmp.SetLicenseKey(key);
			}
			catch (Exception) {
			}
		}
	}
}
