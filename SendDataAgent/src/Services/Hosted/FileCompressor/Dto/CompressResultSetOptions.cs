/*
 * Settings for one zip build; each new instance defaults its zip path to a fresh GUID.
 */
using System;

namespace SendDataAgent.Services.Hosted.FileCompressor.Dto
{
    public class CompressResultSetOptions
    {
        public string zipName { get; set; } = Guid.NewGuid().ToString();
        public bool generateFileNames { get; set; }
        public bool keepOriginalFile { get; set; }
    }
}
