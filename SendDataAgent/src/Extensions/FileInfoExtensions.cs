using System.IO;

namespace SendDataAgent.Extensions
{
    public static class FileInfoExtensions
    {
        /// <summary>
        /// Verify if file is binary
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool IsBinary(this FileInfo file
            , int requiredConsecutiveNul = 1)
        {
            //This should work with little and big endian
            int consecutiveNuls = 0;
            string path = file.FullName;
            // Counted in chars, not bytes: at most 8000 chars are read, so a NUL after that is
            // missed.
            int chunkSize = 8000; //Get a chunk.

            using (var reader = new StreamReader(path))
            {
                for (int i = 0; i < chunkSize; i++)
                {

                    // An empty file, or one shorter than its first NUL run, reports false.
                    if (reader.EndOfStream)
                        return false;

                    //Most binaries start with several nul bytes.
                    if ((ushort)reader.Read() == 0)
                    {
                        // Only unbroken NUL runs count: with the default of 1, any NUL char marks
                        // the file binary.
                        consecutiveNuls++;

                        if (consecutiveNuls >= requiredConsecutiveNul)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // Any non-NUL char resets the run.
                        consecutiveNuls = 0;
                    }
                }
                return false;
            }
        }

    }
}
