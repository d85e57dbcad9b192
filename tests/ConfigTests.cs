/*
 * Checks how function and image configs are loaded and queried. One test loads the shipped files
 * through LoadSettings. Another runs LoadSettings in a separate application domain whose config
 * turns on debug mode, so that files written beside the executable are picked by culture. The rest
 * parse the JSON below into a node tree with parent links, then check script lookup up the tree,
 * capacity parsing from an id and the choice of image set by nearest ancestor.
 */
using System;
using System.IO;
using Mirorel.KC501.Studio;
using Mirorel.KC501.Studio.Configs;
using Mirorel.KC501.Studio.Properties;
using Xunit;
using AppContext = Mirorel.KC501.Studio.AppContext;

namespace KC501Studio.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Each "children" value names another top-level array to use as the node's children, so
        /// ics nests eeproms, which nest parts; an empty value gives no children.
        /// </summary>
        private const string Functions = @"{
  ""ics"": [ { ""id"": ""eeprom"", ""name"": ""EEPROM"", ""script"": ""ee.bin"", ""children"": ""eeproms"" } ],
  ""keys"": [ { ""id"": ""key"", ""name"": ""Key"", ""children"": """" } ],
  ""eeproms"": [ { ""id"": ""24C02_8Kx8"", ""name"": ""24C02"", ""size"": 256, ""bread"": 16, ""children"": ""parts"" } ],
  ""parts"": [ { ""id"": ""part"", ""name"": ""Part"", ""script"": """", ""children"": """" } ]
}";

        [Fact]
        public void LoadSettingsLoadsShippedConfigs()
        {
            var context = new AppContext();
            context.LoadSettings();
            Assert.Equal("eeprom", context.FuncConfig.ics.children[0].id);
            // Top-level entries take the root node as their parent.
            Assert.Same(context.FuncConfig.ics, context.FuncConfig.ics.children[0].parent);
            Assert.Equal("24C02_256", context.FuncConfig.ics.children[0].children[0].id);
            Assert.Equal("key", context.FuncConfig.keys.children[0].id);
            Assert.Equal("eeprom", context.ImgConfig[0].model);
        }

        /// <summary>
        /// Runs LoadSettings in an application domain whose config sets the debug mode.
        /// </summary>
        public class DebugModeRunner : MarshalByRefObject
        {
            /// <summary>
            /// Runs in the other domain, whose Settings.Default and AppContext.Default are separate
            /// from this domain's statics. It returns the first ics id and the first image model,
            /// joined by a space.
            /// </summary>
            public string Load(string culture)
            {
                Settings.Default.Culture = culture;
                AppContext.Default.LoadSettings();
                return AppContext.Default.FuncConfig.ics.children[0].id + " " + AppContext.Default.ImgConfig[0].model;
            }
        }

        [Fact]
        public void DebugModeReadsFilesBesideTheExecutableWithCultureFallback()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string config = Path.Combine(dir, "debugmode.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"Mode\" value=\"Debug\" /></appSettings></configuration>");
            // Only the id changes: "eeproms" in the children value has no quote right after
            // "eeprom", so it does not match.
            File.WriteAllText(Path.Combine(dir, "functions_zh.json"), Functions.Replace("\"eeprom\"", "\"zh-eeprom\""));
            // The functions file exists only for the language and the imgs file only for the full
            // culture, so zh-CN exercises both fallback steps.
            File.WriteAllText(Path.Combine(dir, "imgs_zh-CN.json"), "[{\"model\": \"zh-CN-model\", \"imgs\": []}]");
            // DebugModeRunner derives from MarshalByRefObject, so it is created inside this domain
            // and called from here through a proxy.
            var domain = AppDomain.CreateDomain("debug", null, new AppDomainSetup() { ApplicationBase = dir, ConfigurationFile = config });
            try
            {
                var runner = (DebugModeRunner)domain.CreateInstanceAndUnwrap(typeof(DebugModeRunner).Assembly.FullName, typeof(DebugModeRunner).FullName);
                Assert.Equal("zh-eeprom zh-CN-model", runner.Load("zh-CN"));
                // en-US matches neither zh file, so both configs come from the files that give
                // eeprom.
                Assert.Equal("eeprom eeprom", runner.Load("en-US"));
            }
            finally
            {
                // The domain is unloaded before the files it read are deleted.
                AppDomain.Unload(domain);
                File.Delete(Path.Combine(dir, "functions_zh.json"));
                File.Delete(Path.Combine(dir, "imgs_zh-CN.json"));
            }
        }

        [Fact]
        public void ChildArraysAreNamedByReference()
        {
            var config = FunctionConfig.LoadFromString(Functions);
            // The path is ics root, then eeprom, then the 24C02 chip, then part, following the
            // names in children.
            var chip = config.ics.children[0].children[0];
            var part = chip.children[0];
            Assert.Equal("24C02", chip.name);
            Assert.Equal(16, chip.bread);
            Assert.Same(chip, part.parent);
            // The part's own script is empty and the chip has none, so the search climbs to the
            // eeprom node for ee.bin.
            Assert.Equal("ee.bin", part.FindValidScript());
            Assert.Same(config.ics.children[0], part.FindValidScriptNode());
            Assert.Same(config.ics, part.FindRootNode());
            Assert.True(part.IsCategory("eeprom"));
            Assert.False(part.IsCategory("key"));
            // Neither the key node nor anything above it gives a script, so the result is null.
            Assert.Null(config.keys.children[0].FindValidScript());
            // Empty text gives null, not an empty config.
            Assert.Null(FunctionConfig.LoadFromString(""));
            // An entry with no children key makes loading throw.
            Assert.ThrowsAny<Exception>(() => FunctionConfig.LoadFromString("{\"ics\": [ { \"id\": \"a\", \"name\": \"A\" } ]}"));
        }

        /// <summary>
        /// The digits after the underscore give the capacity, times 1024 for K or 1024 * 1024 for
        /// M. Text after that, as in x8 or (2.5-5.5V), is ignored. No digits, an unknown unit such
        /// as Q, nothing after the underscore or no underscore at all give 0.
        /// </summary>
        [Theory]
        [InlineData("24C02_8Kx8", 8192)]
        [InlineData("93C46_512(2.5-5.5V)", 512)]
        [InlineData("AT_4K", 4096)]
        [InlineData("FLASH_2M", 2 * 1024 * 1024)]
        [InlineData("AT_4Q", 0)]
        [InlineData("AT_x8", 0)]
        [InlineData("AT_(5V)", 0)]
        [InlineData("AT_", 0)]
        [InlineData("PLAIN", 0)]
        public void CapacityIsTakenAfterTheLastUnderscore(string id, int capacity)
        {
            Assert.Equal(capacity, new FunctionNode() { id = id }.TryParseCapacity());
        }

        [Fact]
        public void ImageSetIsInheritedFromTheNearestAncestor()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "imgs-test.json");
            // Two image sets: eeprom with one image, and part with an empty list.
            File.WriteAllText(path, "[{\"model\": \"eeprom\", \"imgs\": [{\"name\": \"EE\", \"img\": \"ee.png\"}]}, {\"model\": \"part\", \"imgs\": []}]");
            var images = ImageConfig.LoadImageConfigFromFile(path);
            var config = FunctionConfig.LoadFromString(Functions);
            var chip = config.ics.children[0].children[0];
            // The chip's id has no entry, so the set comes from its eeprom ancestor.
            Assert.Equal("ee.png", ImageConfig.MatchFunctionNodeUp(chip, images).imgs[0].img);
            // The part's own entry wins even though its list is empty.
            Assert.Same(images[1], ImageConfig.MatchFunctionNodeUp(chip.children[0], images));
            // Nothing on the keys root's path has an entry, so the result is null.
            Assert.Null(ImageConfig.MatchFunctionNodeUp(config.keys, images));
        }
    }
}
