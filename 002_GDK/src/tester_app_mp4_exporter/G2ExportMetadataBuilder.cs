/*
 * Combines the product and auxiliary metadata sections of a G2FDb container into one
 * G2ExportMetadata object, and writes readable labels back onto each section's records. Build
 * first reads integer fields by field id and text values by position. It then runs the two
 * labelling passes, which copy values already stored on the metadata object, so the lookups must
 * come first. The same metadata instance is attached to both sections through their ExportMetadata
 * property. Either section may be null, and whatever it would have supplied stays unset.
 */
using System;

namespace tester_app_mp4_exporter
{
    internal sealed class G2ExportMetadataBuilder
    {
        public G2ExportMetadata Build(G2MetadataSectionInfo productSection, G2MetadataSectionInfo auxSection)
        {
            G2ExportMetadata metadata;

            metadata = new G2ExportMetadata();
            metadata.Source = "G2FDb/ProductMetadata+ClipAuxInfo";

            if (productSection != null)
            {
                // Package code and device count take the first matching integer record, but the
                // section flag takes the last one, so a section with two field-1 integers reports
                // the later one.
                metadata.PackageCode = FindIntegerValue(productSection, 4);
                metadata.DeviceCount = FindIntegerValue(productSection, 20);
                metadata.ProductSectionFlag = FindTrailingIntegerValue(productSection, 1);

                // Text values are positional, from index 0 as the product name to index 3 as the
                // build version; a shorter array leaves the later properties null, and entries
                // past index 3 are ignored.
                if (productSection.TextValues != null)
                {
                    if (productSection.TextValues.Length > 0)
                    {
                        metadata.ProductName = productSection.TextValues[0];
                    }

                    if (productSection.TextValues.Length > 1)
                    {
                        metadata.HardwareVersion = productSection.TextValues[1];
                    }

                    if (productSection.TextValues.Length > 2)
                    {
                        metadata.SoftwareVersion = productSection.TextValues[2];
                    }

                    if (productSection.TextValues.Length > 3)
                    {
                        metadata.BuildVersion = productSection.TextValues[3];
                    }
                }

                // Labelling runs after the lookups because PackageCode and DeviceCount labels are
                // copied from the metadata rather than from each record, so every field-4 record
                // shows the first one's value.
                LabelProductSection(productSection, metadata);
                productSection.ExportMetadata = metadata;
            }

            if (auxSection != null)
            {
                metadata.AuxSectionFlag = FindLeadingIntegerValue(auxSection, 1);

                if (auxSection.TextValues != null && auxSection.TextValues.Length > 0)
                {
                    metadata.DisplayName = auxSection.TextValues[0];
                    // Only the first aux text value is read, and it feeds both DisplayName and the
                    // OEM guess.
                    metadata.Oem = InferOem(metadata.DisplayName);
                }

                LabelAuxSection(auxSection, metadata);
                auxSection.ExportMetadata = metadata;
            }

            // This needs both sections, since product name and software version come from the
            // product section and display name from the aux section; a missing section always
            // yields false.
            metadata.IsStructured =
                !string.IsNullOrWhiteSpace(metadata.ProductName) &&
                !string.IsNullOrWhiteSpace(metadata.SoftwareVersion) &&
                !string.IsNullOrWhiteSpace(metadata.DisplayName);

            return metadata;
        }

        /// <summary>
        /// Walks the records in order and sets SemanticName, plus SemanticValue where one is known;
        /// records that match no rule keep their existing labels.
        /// </summary>
        private static void LabelProductSection(G2MetadataSectionInfo section, G2ExportMetadata metadata)
        {
            int textIndex;

            if (section == null || section.Records == null)
            {
                return;
            }

            // Counts the printable blob records seen so far, so the n-th such blob gets the n-th
            // product text label; blank blobs are skipped and do not advance it.
            textIndex = 0;

            for (int i = 0; i < section.Records.Length; i++)
            {
                G2MetadataRecord record = section.Records[i];

                if (record.RecordType == G2MetadataRecordType.Integer && record.FieldId == 4)
                {
                    record.SemanticName = "package-code";
                    record.SemanticValue = metadata.PackageCode.HasValue ? metadata.PackageCode.Value.ToString() : null;
                }
                else if (record.RecordType == G2MetadataRecordType.Integer && record.FieldId == 20)
                {
                    record.SemanticName = "device-count";
                    record.SemanticValue = metadata.DeviceCount.HasValue ? metadata.DeviceCount.Value.ToString() : null;
                }
                else if (record.RecordType == G2MetadataRecordType.Integer && record.FieldId == 1)
                {
                    // Each flag record shows its own value, which can differ from
                    // ProductSectionFlag when several are present.
                    record.SemanticName = "product-section-flag";
                    record.SemanticValue = record.ValueUInt32.ToString();
                }
                else if (record.RecordType == G2MetadataRecordType.Reference && record.FieldId == 6)
                {
                    record.SemanticName = "entry-group";
                }
                else if (record.RecordType == G2MetadataRecordType.Reference && record.FieldId == 1)
                {
                    // A reference takes the label of the next blob not yet counted, so for records
                    // ordered Reference, Blob, Reference, Blob the references get product-name and
                    // then hardware-version.
                    record.SemanticName = "entry-ref";
                    record.SemanticValue = GetProductTextLabel(textIndex);
                }
                else if (record.RecordType == G2MetadataRecordType.Blob && record.FieldId == 2 && !string.IsNullOrWhiteSpace(record.PrintableText))
                {
                    record.SemanticName = GetProductTextLabel(textIndex);
                    record.SemanticValue = record.PrintableText;
                    textIndex++;
                }
            }
        }

        /// <summary>
        /// Same pass for the aux section, which has a single text role, so every printable blob is
        /// labelled display-name and every field-1 reference points to that name.
        /// </summary>
        private static void LabelAuxSection(G2MetadataSectionInfo section, G2ExportMetadata metadata)
        {
            if (section == null || section.Records == null)
            {
                return;
            }

            for (int i = 0; i < section.Records.Length; i++)
            {
                G2MetadataRecord record = section.Records[i];

                if (record.RecordType == G2MetadataRecordType.Integer && record.FieldId == 1)
                {
                    record.SemanticName = "aux-section-flag";
                    record.SemanticValue = record.ValueUInt32.ToString();
                }
                else if (record.RecordType == G2MetadataRecordType.Reference && record.FieldId == 1)
                {
                    record.SemanticName = "display-name-ref";
                    record.SemanticValue = "display-name";
                }
                else if (record.RecordType == G2MetadataRecordType.Blob && record.FieldId == 2 && !string.IsNullOrWhiteSpace(record.PrintableText))
                {
                    record.SemanticName = "display-name";
                    record.SemanticValue = record.PrintableText;
                }
            }
        }

        /// <summary>
        /// Linear scan that returns the first Integer record with the given field id, or null when
        /// the section, its records or a match is missing; FindLeadingIntegerValue is this same
        /// lookup.
        /// </summary>
        private static uint? FindIntegerValue(G2MetadataSectionInfo section, byte fieldId)
        {
            if (section == null || section.Records == null)
            {
                return null;
            }

            for (int i = 0; i < section.Records.Length; i++)
            {
                if (section.Records[i].RecordType == G2MetadataRecordType.Integer && section.Records[i].FieldId == fieldId)
                {
                    return section.Records[i].ValueUInt32;
                }
            }

            return null;
        }

        private static uint? FindLeadingIntegerValue(G2MetadataSectionInfo section, byte fieldId)
        {
            return FindIntegerValue(section, fieldId);
        }

        /// <summary>
        /// Scans from the end, so the last matching Integer record wins; it returns null in the
        /// same cases as the forward scan.
        /// </summary>
        private static uint? FindTrailingIntegerValue(G2MetadataSectionInfo section, byte fieldId)
        {
            if (section == null || section.Records == null)
            {
                return null;
            }

            for (int i = section.Records.Length - 1; i >= 0; i--)
            {
                if (section.Records[i].RecordType == G2MetadataRecordType.Integer && section.Records[i].FieldId == fieldId)
                {
                    return section.Records[i].ValueUInt32;
                }
            }

            return null;
        }

        /// <summary>
        /// Names the first four positions and falls back to a numbered label, so index 4 gives
        /// product-text-4.
        /// </summary>
        private static string GetProductTextLabel(int index)
        {
            switch (index)
            {
                case 0:
                    return "product-name";

                case 1:
                    return "hardware-version";

                case 2:
                    return "software-version";

                case 3:
                    return "build-version";

                default:
                    return "product-text-" + index.ToString();
            }
        }

        /// <summary>
        /// Returns a vendor name only when the display name starts with one fixed prefix followed
        /// by a space, compared ordinally and ignoring case; any other input, including null or
        /// blank, yields null.
        /// </summary>
        private static string InferOem(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            if (displayName.StartsWith("IDIS ", StringComparison.OrdinalIgnoreCase))
            {
                return "IDIS";
            }

            return null;
        }
    }
}
