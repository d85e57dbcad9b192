/*
 * Loads a compiled script file into objects. A 22-byte header gives the offsets of three
 * zlib-compressed sections (function table, config with port lists, register definitions), and the
 * uncompressed code runs from code_start to the end of the file. Parse reads the header, checks
 * that the offsets are in order, then decompresses each section in turn and hands fixed-size
 * records to each record type's Deserialize. Parsing stops at a bad offset, count or failed
 * decompression, leaving later properties null. UpdateConfigInfo changes both Config and the
 * matching bytes in ConfigData, and DumpScript writes the object as JSON.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Mirorel.Enterprise;
using Mirorel.File;
using HELPER = Mirorel.Enterprise.HelperRoutines;
using File = System.IO.File;

namespace Mirorel.KC501.Studio.Script
{
    public class ScriptHeader
    {
        /// <summary>
        /// The 22 bytes are 4 magic + 2 ver + 8 comp_time + 4 code_start + 2 cfg_off + 2
        /// regdef_off.
        /// </summary>
        public const int SIZE = 22;
        public byte[] magic;
        public ushort ver;
        public Int64 comp_time;
        public uint  code_start;
        public ushort cfg_off;
        public ushort regdef_off;

        public static ScriptHeader Deserialize(byte[] data, int offset, int size)
        {
            if (data == null || data.Length < offset + size || size < ScriptHeader.SIZE)
                return null;

            ScriptHeader header = new ScriptHeader();

            int pos = offset;

            header.magic = new byte[4];
            Array.Copy(data, pos, header.magic, 0, 4);
            pos += 4;

            header.ver = (ushort)HELPER.ByteArray2Short(data, pos, false);
            pos += 2;

            header.comp_time = HELPER.ByteArray2Int64(data, pos, false);
            pos += 8;

            header.code_start = HELPER.ByteArray2UInt(data, pos, false);
            pos += 4;

            header.cfg_off = (ushort)HELPER.ByteArray2Short(data, pos, false);
            pos += 2;
            header.regdef_off = (ushort)HELPER.ByteArray2Short(data, pos, false);
            pos += 2;

            return header;
        }

        public override string ToString()
        {
            return HELPER.SerializeToJSONEx(this, true, false);
        }
    }

    public class FunctionInfo
    {
        /// <summary>
        /// The 36 bytes are 31 name bytes + 1 type byte + 4 start_line bytes.
        /// </summary>
        public const int SIZE = 36;
        public string name; // 32
        public byte type;
        public uint  start_line;

        public static FunctionInfo Deserialize(byte[] data, int offset, int size)
        {
            if (data == null || data.Length < offset + size)
                return null;

            FunctionInfo function = new FunctionInfo();

            int pos = offset;
            // Only trailing NULs and '?' are trimmed; ASCII decoding turns bytes above 0x7F into
            // '?'.
            function.name = Encoding.ASCII.GetString(data, pos, 31).TrimEnd('\0', '?'); pos += 31;
            function.type = data[pos]; pos += 1;
            function.start_line = HELPER.ByteArray2UInt(data, pos, false);
            pos += 4;

            return function;
        }
    }

    public class ConfigInfo
    {
        /// <summary>
        /// The 64 bytes are 4 uints (16) + 8 option bytes + 6 uints (24) + 2 ushorts (4) + stype
        /// (1) + 3 padding bytes + 2 rev uints (8).
        /// </summary>
        public const int SIZE = 64;
        public uint allpins;   // pin map for init register
        public uint power;     // CMD_POWER param
        public uint sock;      // SOCK_
        public uint delay;     // the delay to wait the power stable

        public byte[] option;  // control option, depend on IC type

        /* I²C */
        public uint freq;      // unit KHZ
        public uint baud;      // unit 9600x

        /* SPI */
        public uint mode;      // spi mode
        public uint vcc;       // unit mV

        /* DATAFLASH */
        public uint count;     // unit Byte
        public uint addr;      // unit Byte

        /* BLOCK & BANK */
        public ushort bread;   // unit Byte
        public ushort bwrite;  // unit Byte

        /* SERIAL */
        public byte stype;

        public uint[] rev;

        public static ConfigInfo Deserialize(byte[] data, int offset, int size)
        {
            if (data == null || data.Length < offset + size)
                return null;

            ConfigInfo config = new ConfigInfo();

            int pos = offset;
            config.allpins = HELPER.ByteArray2UInt(data, pos, false); pos += 4;
            config.power = HELPER.ByteArray2UInt(data, pos, false); pos += 4;
            config.sock = HELPER.ByteArray2UInt(data, pos, false); pos += 4;
            config.delay = HELPER.ByteArray2UInt(data, pos, false); pos += 4;
            config.option = new byte[8];
            Array.Copy(data, pos, config.option, 0, 8);
            pos += 8;

            // freq starts at byte 24 (after four uints and 8 option bytes), the same offset
            // UpdateConfigInfo writes back to.
            config.freq = HELPER.ByteArray2UInt(data, pos, false); pos += 4;
            config.baud = HELPER.ByteArray2UInt(data, pos, false); pos += 4;

            config.mode = HELPER.ByteArray2UInt(data, pos, false); pos += 4;
            config.vcc = HELPER.ByteArray2UInt(data, pos, false); pos += 4;

            config.count = HELPER.ByteArray2UInt(data, pos, false); pos += 4;
            config.addr = HELPER.ByteArray2UInt(data, pos, false); pos += 4;

            config.bread = (ushort)HELPER.ByteArray2Short(data, pos, false); pos += 2;
            config.bwrite = (ushort)HELPER.ByteArray2Short(data, pos, false); pos += 2;

            config.stype = data[pos]; ++pos;

            // The padding after stype (byte 52) puts rev at byte 56, so the record ends at 64.
            pos += 3;

            config.rev = new uint[2];
            for (int i = 0; i < config.rev.Length; ++i)
            {
                config.rev[i] = HELPER.ByteArray2UInt(data, pos, false);
                pos += 4;
            }

            return config;
        }
    }

    public class RegisterInfo
    {
        /// <summary>
        /// The 531 bytes are a 16-byte ASCII name + 1 disMode byte + 2 disWidth bytes + a 512-byte
        /// UTF-8 comment.
        /// </summary>
        public const int SIZE = 531;
        public string name; // default "Register"
        public byte disMode;
        public UInt16 disWidth;
        public string comment;

        public static RegisterInfo Deserialize(byte[] data, int offset, int size)
        {
            if (data == null || data.Length < offset + size)
                return null;

            RegisterInfo register = new RegisterInfo();

            int pos = offset;
            register.name = Encoding.ASCII.GetString(data, pos, 16).TrimEnd('\0', '?'); pos += 16;
            register.disMode = data[pos]; ++pos;
            register.disWidth = (ushort)HELPER.ByteArray2Short(data, pos, false); pos += 2;
            register.comment = Encoding.UTF8.GetString(data, pos, 512).TrimEnd('\0', '?'); pos += 512;

            return register;
        }
    }

    public class PortInfo
    {
        /// <summary>
        /// The 20 bytes are a 16-byte ASCII name + two 2-byte values.
        /// </summary>
        public const int SIZE = 20;
        public string name; // Default "Port"
        public ushort value1;
        public ushort value2;
        public static PortInfo Deserialize(byte[] data, int offset, int size)
        {
            if (data == null || data.Length < offset + size)
                return null;
           
                PortInfo port = new PortInfo();

                int pos = offset;
                port.name = Encoding.ASCII.GetString(data, pos, 16).TrimEnd('\0', '?'); pos += 16;
                port.value1 = (ushort)HELPER.ByteArray2Short(data, pos, false); pos += 2;
                port.value2 = (ushort)HELPER.ByteArray2Short(data, pos, false); pos += 2;

                return port;
              
           
        }
    }

    public class ScriptFile
    {
        public ScriptHeader Header { get; set; }
        public FunctionInfo[] Functions { get; set; }

        public ConfigInfo Config { get; set; }
        public byte[] ConfigData { get; set; }
        public PortInfo[] Ports { get; set; }
        public RegisterInfo[] Registers { get; set; }
        public byte[] Code { get; set; }

        /// <summary>
        /// 默认的构造函数
        /// </summary>
        public ScriptFile()
        {
        }

        /// <summary>
        /// 要解析的路径 
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// 构造函数解释给定的路径中的脚本
        /// </summary>
        /// <param name="path"></param>
        public ScriptFile(string path)
        {
            Path = path;
            // A missing file or a bad section is not reported; callers check Header and the other
            // properties for null.
            Parse(Path);            
        }

        /// <summary>
        /// 解释指定脚本
        /// </summary>
        /// <param name="path">要解释脚本路径</param>
        private void Parse(string path)
        {
            if (!System.IO.File.Exists(path))
                return;

            using (FileStream fsbin = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                byte[] headerBuf = new byte[ScriptHeader.SIZE];

                fsbin.Read(headerBuf, 0, headerBuf.Length);

                ScriptHeader header = ScriptHeader.Deserialize(headerBuf, 0, headerBuf.Length);
                if (header == null)
                    return;

                // the sections must follow each other in order and lie inside the file
                if (header.cfg_off < ScriptHeader.SIZE
                    || header.regdef_off < header.cfg_off
                    || header.code_start < header.regdef_off
                    || header.code_start > fsbin.Length)
                    return;

                // Header is kept only once 22 <= cfg_off <= regdef_off <= code_start <= file
                // length holds.
                this.Header = header;

                // decode func info address [2 + 36 * x]
                byte[] funcBuf = new byte[header.cfg_off - ScriptHeader.SIZE];
                // No seek is needed here: the header read left the stream at byte 22, where the
                // function section begins.
                fsbin.Read(funcBuf, 0, funcBuf.Length);

                funcBuf = ZlibHelper.Default.ZlibDecompress(funcBuf, 0, funcBuf.Length);
                if (funcBuf == null || funcBuf.Length < 2)
                    return;

                // The decompressed section starts with a 2-byte count followed by that many
                // 36-byte records; a count that does not fit ends parsing. For example, 110 bytes
                // hold at most (110 - 2) / 36 = 3 records.
                int count = HELPER.ByteArray2Short(funcBuf, 0, false);
                if (count < 0 || count > (funcBuf.Length - 2) / FunctionInfo.SIZE)
                    return;
                this.Functions = new FunctionInfo[count];

                int funObjIndex = 2;
                for (int i = 0; i < this.Functions.Length; ++i)
                {
                    this.Functions[i] = FunctionInfo.Deserialize(funcBuf, funObjIndex, FunctionInfo.SIZE);
                    funObjIndex += FunctionInfo.SIZE;
                }


                // decode config info block
                fsbin.Position = header.cfg_off;
                // The config section runs from cfg_off up to regdef_off.
                byte[] regconfigBuf = new byte[header.regdef_off - header.cfg_off];
                fsbin.Read(regconfigBuf, 0, regconfigBuf.Length);

                regconfigBuf = ZlibHelper.Default.ZlibDecompress(regconfigBuf, 0, regconfigBuf.Length);
                if (regconfigBuf == null)
                    return;
                // The decompressed bytes are kept so UpdateConfigInfo can patch them in place.
                ConfigData = regconfigBuf;
                // Config is null when the section has fewer than 64 bytes.
                ConfigInfo config = ConfigInfo.Deserialize(regconfigBuf, 0, ConfigInfo.SIZE);                
                this.Config = config;

                // Port groups follow the 64-byte config record, each a 2-byte count and then that
                // many 20-byte records, all collected into one array. For example, 64 + 2 + 2 * 20
                // = 106 bytes hold one group of two ports.
                int pos = ConfigInfo.SIZE;

                List<PortInfo> ports = new List<PortInfo>();
               
                while (pos < regconfigBuf.Length)
                {
                    // A single leftover byte cannot hold a count, so the loop ends there.
                    if (pos + 2 > regconfigBuf.Length)
                        break;

                    int portsCount = HELPER.ByteArray2Short(regconfigBuf, pos, false); pos += 2;

                    for (int i = 0; i < portsCount; ++i)
                    {
                        // A record running past the buffer end comes back null and is added as a
                        // null entry.
                        ports.Add(PortInfo.Deserialize(regconfigBuf, pos, PortInfo.SIZE));

                        pos += PortInfo.SIZE;
                    }

                }
                this.Ports = ports.ToArray();

                // decode register info block
                fsbin.Position = header.regdef_off;
                // The register section runs from regdef_off up to code_start.
                byte[] registerBuf = new byte[header.code_start - header.regdef_off];
                fsbin.Read(registerBuf, 0, registerBuf.Length);

                registerBuf = ZlibHelper.Default.ZlibDecompress(registerBuf, 0, registerBuf.Length);
                if (registerBuf == null)
                    return;

                List<RegisterInfo> registers = new List<RegisterInfo>();

                // The records are consecutive 531-byte blocks with no count; a trailing partial
                // block is added as a null entry.
                for (pos = 0; pos < registerBuf.Length; pos += RegisterInfo.SIZE)
                {
                    registers.Add(RegisterInfo.Deserialize(registerBuf, pos, RegisterInfo.SIZE));                    
                }

                Registers = registers.ToArray();

                // decode the final code portion 
                fsbin.Position = header.code_start;
                // The code is read uncompressed, from code_start to the file end; the earlier
                // offset check keeps this length at zero or more.
                Code = new byte[fsbin.Length - fsbin.Position];
                fsbin.Read(Code, 0, Code.Length);
            }
        }

        #region 脚本解释和存储

        /// <summary>
        /// 把脚本信息以JSON格式写入文件
        /// </summary>
        /// <param name="path"></param>
        public void DumpScript(string path)
        {
            // The whole object, Path and raw byte arrays included, is written as UTF-8 JSON, and
            // FileMode.Create overwrites any existing file.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                byte[] sc = Encoding.UTF8.GetBytes(HELPER.SerializeToJSONEx(this, true, false));
                fs.Write(sc, 0, sc.Length);
                fs.Close();
                fs.Dispose();
            }
        }

        /// <summary>
        /// 更新脚本配置信息
        /// </summary>
        /// <param name="freq"></param>
        /// <param name="baud"></param>
        /// <param name="mode"></param>
        /// <param name="vcc"></param>
        /// <param name="count"></param>
        /// <param name="addr"></param>
        /// <param name="bread"></param>
        /// <param name="bwrite"></param>
        /// <param name="stype"></param>
        public void UpdateConfigInfo(uint freq, uint baud, uint mode, uint vcc, uint count, uint addr, UInt16 bread, UInt16 bwrite, byte stype)
        {
            // With no Config (no parse, or a config section under 64 bytes) nothing changes.
            if (Config == null)
                return;

            Config.freq = freq;
            Config.baud = baud;
            Config.mode = mode;
            Config.vcc = vcc;
            Config.count = count;
            Config.addr = addr;
            Config.bread = bread;
            Config.bwrite = bwrite;
            Config.stype = stype;

            // Byte 24 is where freq sits in the config record, so the writes below follow
            // ConfigInfo.Deserialize field by field; the changes stay in memory and no file is
            // rewritten.
            int pos = 24;
            Array.Copy(HELPER.UInt2ByteArray(freq, false), 0, ConfigData, pos, 4); pos += 4;
            Array.Copy(HELPER.UInt2ByteArray(baud, false), 0, ConfigData, pos, 4); pos += 4;

            Array.Copy(HELPER.UInt2ByteArray(mode, false), 0, ConfigData, pos, 4); pos += 4;
            Array.Copy(HELPER.UInt2ByteArray(vcc, false), 0, ConfigData, pos, 4); pos += 4;

            Array.Copy(HELPER.UInt2ByteArray(count, false), 0, ConfigData, pos, 4); pos += 4;
            Array.Copy(HELPER.UInt2ByteArray(addr, false), 0, ConfigData, pos, 4); pos += 4;

            // Each of these values is widened to uint, and only the first two of the four
            // converted bytes are copied into its 2-byte field.
            Array.Copy(HELPER.UInt2ByteArray(bread, false), 0, ConfigData, pos, 2); pos += 2;
            Array.Copy(HELPER.UInt2ByteArray(bwrite, false), 0, ConfigData, pos, 2); pos += 2;

            // stype lands at byte 52.
            ConfigData[pos] = stype; ++pos;

            // pos ends at 56, where rev starts; rev and the first 24 bytes keep their parsed
            // values.
            pos += 3;//reserved
        }
        #endregion 脚本解释和存储
    }
}
