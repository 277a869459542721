/*
 * Holds descriptive fields of a G2 export and renders them as an indented block of text, one
 * labelled line per field.
 */
using System.Text;

namespace tester_app_mp4_exporter
{
	internal sealed class G2ExportMetadata
	{
		/// <summary>
		/// Printed as-is, since a bool has no unknown state.
		/// </summary>
		public bool IsStructured;
		public string Source;
		public string Oem;
		public string ProductName;
		public string HardwareVersion;
		public string SoftwareVersion;
		public string BuildVersion;
		public string DisplayName;
		public uint? PackageCode;
		public uint? DeviceCount;
		public uint? ProductSectionFlag;
		public uint? AuxSectionFlag;

		/// <summary>
		/// Builds the block with a StringBuilder and prints "(unknown)" for each null string and
		/// for each nullable number without a value, so every label always appears.
		/// </summary>
		public string ToSummary()
		{
			var builder = new StringBuilder();
			builder.AppendLine("G2 Export Metadata");
			builder.AppendLine("  structured: " + IsStructured);
			builder.AppendLine("  source: " + (Source ?? "(unknown)"));
			builder.AppendLine("  oem: " + (Oem ?? "(unknown)"));
			builder.AppendLine("  product-name: " + (ProductName ?? "(unknown)"));
			builder.AppendLine("  hardware-version: " + (HardwareVersion ?? "(unknown)"));
			builder.AppendLine("  software-version: " + (SoftwareVersion ?? "(unknown)"));
			builder.AppendLine("  build-version: " + (BuildVersion ?? "(unknown)"));
			builder.AppendLine("  display-name: " + (DisplayName ?? "(unknown)"));
			builder.AppendLine("  package-code: " + (PackageCode.HasValue ? PackageCode.Value.ToString() : "(unknown)"));
			builder.AppendLine("  device-count: " + (DeviceCount.HasValue ? DeviceCount.Value.ToString() : "(unknown)"));
			builder.AppendLine("  product-section-flag: " + (ProductSectionFlag.HasValue ? ProductSectionFlag.Value.ToString() : "(unknown)"));
			builder.AppendLine("  aux-section-flag: " + (AuxSectionFlag.HasValue ? AuxSectionFlag.Value.ToString() : "(unknown)"));
			return builder.ToString();
		}
	}
}
