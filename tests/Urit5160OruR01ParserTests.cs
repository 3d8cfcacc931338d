/*
 * Checks that Urit5160OruR01Parser reads the specimen id, the analysis time and the parameter
 * lines of an analyzer ORU^R01, and that it returns null for a message of another type.
 */
using System;
using Urit5160.Parsers;
using Xunit;

namespace Urit5160.Tests
{
    public class Urit5160OruR01ParserTests
    {
        [Fact]
        public void Parse_OruR01_TakesOrderNumberAndParameterLinesOnly()
        {
            var result = new Urit5160OruR01Parser().Parse(TestHl7.Frame(TestHl7.AnalyzerOruR01));

            Assert.Equal("240517-015", result.SpecimenId);
            Assert.Equal(new DateTime(2026, 12, 15, 9, 25, 12), result.AnalysisDateTime);
            // There are exactly two entries, keyed as code^name, because lines other than
            // parameter results are skipped.
            Assert.Equal(2, result.Results.Count);
            Assert.Equal("7.12", result.Results["6690-2^WBC"]);
            Assert.Equal("141", result.Results["718-7^HGB"]);
        }

        [Fact]
        public void Parse_NonOruMessage_ReturnsNull()
        {
            Assert.Null(new Urit5160OruR01Parser().Parse("MSH|^~\\&|HIS|LAB|||20261215||ADT^A01|1|P|2.3.1\rPID|1||12345\r"));
        }
    }
}
