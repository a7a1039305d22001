using System;

namespace SendDataAgent.Utils
{
    public static class CustomSizeConverterExtensions
    {
        /// <summary> 
        /// Converte os tamanhos dos arquivos para o padrão de medidas mais legível a usuários 
        /// </summary> 
        /// <returns></returns> 
        public static string ToHumanSize(this long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

            // Handled first because the log of 0 is negative infinity.
            if (byteCount == 0) return "0" + suf[0];
            // long.MinValue makes Math.Abs throw OverflowException.
            long bytes = Math.Abs(byteCount);
            // Picks the 1024-power bucket, for example 1536 gives place 1 and then "1.5KB"; a long
            // stays within EB.
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            // Restores the sign, so -2048 gives "-2KB"; the number is formatted with the current
            // culture.
            return (Math.Sign(byteCount) * num).ToString() + suf[place];
        }
    }
}
