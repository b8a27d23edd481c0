/*
 * Checks that JsonObjectWriter escapes quotes and newlines, writes NaN as null, and refuses
 * further fields once ToString has closed the object.
 */
using System;
using ValheimAviation.BlackBox;
using Xunit;

namespace ValheimAviation.Tests
{
    public class JsonObjectWriterTests
    {
        [Fact]
        public void WritesValidJsonAndRefusesFieldsAfterClosing()
        {
            var w = new JsonObjectWriter().Field("a\"b", "x\ny").Field("n", double.NaN).Field("v", 1.5);
            string text = w.ToString();
            Assert.Equal("{\"a\\\"b\":\"x\\ny\",\"n\":null,\"v\":1.5}", text);
            Assert.Throws<InvalidOperationException>(() => w.Field("late", "x"));
        }
    }
}
