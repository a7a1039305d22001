using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;

namespace SendDataAgent.Extensions
{
    /// <summary>
    /// CSV-like export helper. DatabaseProcessingService writes through CsvHelper instead.
    /// </summary>
    public static class DataReaderExtensions
    {

        /// <summary>
        /// Export a Data Reader to a Text File
        /// </summary>
        /// <param name="dataReader"></param>
        /// <param name="FilePath"></param>
        /// <param name="rows"></param>
        /// <param name="includeHeaderAsFirstRow">Incluir Nome do Campo na primeira linha</param>
        /// <param name="separator">Separador de campos do arquivo texto</param>
        /// <param name="ci">Cultura para formatação de Números</param>
        
        public static void ToTextFile(this DbDataReader dataReader, string FilePath, out long rows, bool includeHeaderAsFirstRow = false, string separator = ";", CultureInfo ci = null)
        {
            rows = 0;

            if (ci == null)
            {
                // The default culture en-us formats decimals with a dot.
                ci = new CultureInfo("en-us");
            }

            //First we will write the headers.
            using (StreamWriter sw = new StreamWriter(FilePath))
            {
                StringBuilder sb = null;

                if (includeHeaderAsFirstRow)
                {
                    sb = new StringBuilder();
                    for (int index = 0; index < dataReader.FieldCount; index++)
                    {
                        if (dataReader.GetName(index) != null)
                            sb.Append(dataReader.GetName(index));

                        if (index < dataReader.FieldCount - 1)
                            sb.Append(separator);
                    }
                    sw.WriteLine(sb.ToString());
                }

                //Now write all the rows.
                while (dataReader.Read())
                {
                    sb = new StringBuilder();
                    // The loop stops before the last column, which is handled separately below. A
                    // null field becomes an empty slot between separators.
                    for (int index = 0; index < dataReader.FieldCount - 1; index++)
                    {
                        if (!dataReader.IsDBNull(index))
                        {
                            string value = Convert.ToString(dataReader.GetValue(index), ci);
                            if (dataReader.GetFieldType(index) == typeof(String))
                            {
                                //If double quotation exists, replace it with two double quotation.
                                if (value.IndexOf("\"") >= 0)
                                    value = value.Replace("\"", "\"\"");

                                //If separtor are is in value, ensure it is put in double quotation.
                                if (value.IndexOf(separator) >= 0)
                                    value = "\"" + value + "\"";
                            }
                            sb.Append(value);
                        }

                        if (index < dataReader.FieldCount - 1)
                            sb.Append(separator);
                    }

                    if (!dataReader.IsDBNull(dataReader.FieldCount - 1))
                    {
                        string value = Convert.ToString(dataReader.GetValue(dataReader.FieldCount - 1), ci);
                        // In the last column, separators are replaced with spaces instead of being
                        // quoted, and quotes are not doubled.
                        value = value.Replace(separator, " ");
                        sb.Append(value);
                    }
                    sw.WriteLine(sb.ToString());

                    rows++;
                }

                dataReader.Close();
                sb = null;
                sw.Flush();
                sw.Close();
            }
        }
    }
}
