using System;
using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Models
{
    /// <summary>
    /// Результат анализа одного образца.
    /// </summary>
    public class AnalysisResult
    {
        public string SpecimenId { get; set; }

        public string SampleType { get; set; }

        public DateTime AnalysisDateTime { get; set; }

        /// <summary>
        /// Значения по ключу параметра (OBX-3).
        /// </summary>
        public Dictionary<string, string> Results { get; } = new Dictionary<string, string>();
    }
}
