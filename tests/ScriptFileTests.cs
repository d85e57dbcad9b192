/*
 * Checks script file parsing. ScriptBuilder writes a script file, and ScriptFile reads back its
 * functions, config, ports, registers and code. ScriptFile also dumps the script as JSON and
 * rewrites its config. TagExpression turns a tag text into read, read-to and write page and size
 * pairs.
 */
using System;
using System.IO;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.Script;
using Xunit;

namespace KC501Studio.Tests
{
    public class ScriptFileTests
    {
        [Fact]
        public void ParsesEverySection()
        {
            var script = new ScriptFile(ScriptBuilder.Write("parse.bin", ScriptBuilder.ChipFunctions, sock: 3));
            Assert.Equal(new[] { "BOOT", "INIT", "BACKUPINIT", "WRITEINIT", "END" }, Array.ConvertAll(script.Functions, f => f.name));
            // start_line is 5 for the function at index 4.
            Assert.Equal(5u, script.Functions[4].start_line);
            Assert.Equal(3u, script.Config.sock);
            Assert.Equal(86, script.ConfigData.Length);
            Assert.Equal("Port", script.Ports[0].name);
            Assert.Equal("Register", script.Registers[0].name);
            Assert.Equal(new byte[] { 0xC0, 0xDE }, script.Code);
        }

        [Fact]
        public void DumpAndConfigUpdate()
        {
            var script = new ScriptFile(ScriptBuilder.Write("dump.bin", new[] { "INIT" }));
            string dump = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dump.json");
            script.DumpScript(dump);
            Assert.Contains("\"name\": \"INIT\"", File.ReadAllText(dump));

            // The nine values go, in order, to freq, baud, mode, vcc, count, addr, bread, bwrite
            // and stype.
            script.UpdateConfigInfo(400, 2, 3, 3300, 256, 16, 32, 64, 7);
            Assert.Equal(400u, script.Config.freq);
            Assert.Equal(7, script.Config.stype);
            // Deserializing ConfigInfo.SIZE bytes from offset 0 shows that the new values reached
            // ConfigData, not only the Config object.
            var reread = ConfigInfo.Deserialize(script.ConfigData, 0, ConfigInfo.SIZE);
            // Boxed values compare with their exact types, so a field read back at the wrong width
            // fails even when the number is the same.
            Assert.Equal(new object[] { 400u, 2u, 3u, 3300u, 256u, 16u, (ushort)32, (ushort)64, (byte)7 },
                new object[] { reread.freq, reread.baud, reread.mode, reread.vcc, reread.count, reread.addr, reread.bread, reread.bwrite, reread.stype });
        }

        [Fact]
        public void SectionsOutOfOrderAreNotParsed()
        {
            // Out-of-order sections make the whole file unparsed: neither Header nor Functions is
            // filled.
            var script = new ScriptFile(ScriptBuilder.Write("disorder.bin", new[] { "INIT" }, inOrder: false));
            Assert.Null(script.Header);
            Assert.Null(script.Functions);
        }

        [Fact]
        public void TagExpressionParsesReadAndWriteSegments()
        {
            // R=3:16 is the read's page and size. The pairs after -> become ReadToExprs in order,
            // and W=6:32 after the semicolon is the write.
            var expression = TagExpression.Parse("key(R=3:16)->(4:8,5:8);(W=6:32)");
            Assert.Equal(new byte[] { 3, 16 }, new[] { expression.ReadExpr.Page, expression.ReadExpr.Size });
            Assert.Equal(new byte[] { 4, 8, 5, 8 }, new[] { expression.ReadToExprs[0].Page, expression.ReadToExprs[0].Size, expression.ReadToExprs[1].Page, expression.ReadToExprs[1].Size });
            Assert.Equal(new byte[] { 6, 32 }, new[] { expression.WriteExpr.Page, expression.WriteExpr.Size });
            // Text without the expression form, and empty text, both give null.
            Assert.Null(TagExpression.Parse("no expression"));
            Assert.Null(TagExpression.Parse(""));
        }
    }
}
