// Stand-in for the import configuration of Fenlalio.CommonLibrary, which is not served here: the
// XML that maps entity properties to Excel columns, and the fill of an entity from a row.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Aspose.Cells;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;

namespace Fenlalio.CommonLibrary.ImportConfiguration.MetaModels
{
    /// <summary>
    /// The rows before BeginDataLine are headers; FieldMap says which column fills which property.
    /// </summary>
    public class ImportConfiguration
    {
        public int BeginDataLine { get; set; }
        public List<FieldMapElement> FieldMap { get; set; }

        /// <summary>
        /// Reads the configuration from its XML.
        /// </summary>
        public static ImportConfiguration Deserialize(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (ImportConfiguration)new XmlSerializer(typeof(ImportConfiguration)).Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// The property named Path is filled from the column named ExcelColumn ("A", "B", ...).
    /// </summary>
    public class FieldMapElement
    {
        public string Path { get; set; }
        public string ExcelColumn { get; set; }
    }

    public static class ImportConfigurationExtensions
    {
        /// <summary>
        /// Sets, for each element whose column holds a value, the entity's property named Path,
        /// converted to its type; a value that does not convert, or a Path with no such property,
        /// adds a message with the one-based row.
        /// </summary>
        public static void FillFromExcelRow(this BaseEntity entity, Row row, List<FieldMapElement> fieldMap, CustomList<string> errorMessages)
        {
            foreach (FieldMapElement element in fieldMap)
            {
                Cell cell = row[CellsHelper.ColumnNameToIndex(element.ExcelColumn)];
                if (cell.Value == null)
                    continue;

                PropertyInfo property = entity.GetType().GetProperty(element.Path);
                if (property == null)
                {
                    errorMessages.Add(string.Format("Unknown field [{0}] at row {1}; ", element.Path, row.Index + 1));
                    continue;
                }

                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                try
                {
                    if (type == typeof(string))
                        property.SetValue(entity, cell.StringValue);
                    else if (type.IsEnum && Enum.IsDefined(type, cell.StringValue))
                        property.SetValue(entity, Enum.Parse(type, cell.StringValue));
                    else if (type.IsEnum)
                        throw new FormatException();
                    else
                        property.SetValue(entity, Convert.ChangeType(cell.Value, type, CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                    errorMessages.Add(string.Format("Invalid value [{0}] for [{1}] at row {2}; ", cell.StringValue, element.Path, row.Index + 1));
                }
            }
        }
    }
}
