/*
 * Defines the serial frame format and its codec. A frame is a 0x80 start byte, two bytes packing
 * 2-bit major and minor versions with a 12-bit total size, a sequence number, a byte holding a
 * 5-bit message ID and a split flag, four block bytes when split, the body, and one check byte
 * computed over everything before it. KC501Message.Serialize builds the header through
 * KC501MessageHeader.Serialize and appends the body and check byte. KC501Message.Deserialize reads
 * one frame at an offset, and KC501MessageFormater drives it across a FormatArgs window, skipping
 * bad bytes and recording where the next parse starts.
 */
using System;
using Mirorel.Enterprise;
using HELPER = Mirorel.Enterprise.HelperRoutines;

namespace Mirorel.KC501.Studio.Protocols
{
    public class KC501MessageHeader
    {
        /// <summary>
        /// The header is 5 bytes (start byte, two version/size bytes, sequence number, ID byte),
        /// plus 4 block bytes when Splited, giving 9.
        /// </summary>
        public const byte MaxSize = 9;
        public const byte MinSize = 5;
        
        public byte MajorVersion { get; set; }
        public byte MinorVersion { get; set; }
        /// <summary>
        /// This is the total frame length, including the header and check byte. Only its low 12
        /// bits travel, so it must stay at or below 4095.
        /// </summary>
        public ushort PackageSize { get; set; }

        public bool Splited { get; set; }
        public byte No { get; set; }
        public byte ID { get; set; }

        public ushort BlockCount { get; set; }
        public ushort BlockIndex { get; set; }

        /// <summary>
        /// The body limits follow from this value: 512 - 5 - 1 = 506 unsplit and 512 - 9 - 1 = 502
        /// split.
        /// </summary>
        public const ushort PACKAGE_MAX_SIZE = 512;

        /// <summary>
        /// 进行总包的数据序列化
        /// </summary>
        /// <param name="dataSize">数据正文长度</param>
        /// <returns></returns>
        public byte[] Serialize(int dataSize)
        {
            //
            // 消息头的固定长度
            //
            int hSize = MinSize + (Splited ? 4 : 0);

            //
            // 消息头要填写上整个包的大小
            //
            PackageSize = (ushort)(hSize + dataSize + 1);
            // PackageSize has just been rewritten from dataSize, and KC501Message.Serialize reads
            // it afterwards to size its buffer. For example, unsplit with 10 body bytes gives 5 +
            // 10 + 1 = 16.
            int pos = 0;
            
            //
            // 最后要进行序列化的byte数组
            //
            byte[] data = new byte[hSize];

            //
            // 解释的头
            //
            data[pos] = 0x80;
            pos += 1;

            //
            // 两个字节，第一个字节为高字节：
            // 第一个字节bit7-6：MajorVersion
            // 第一个字节bit5-4：MinorVersion
            // 第一个字节bit3-0：PackageSize的bit11-8
            // 第二个字节：PackageSize的bit7-0
            //
            byte[] sizeBuf = HELPER.UShort2ByteArray(PackageSize);
            
            /* 1 MSB */
            sizeBuf[0] |= (byte)((MinorVersion & 0x3) << 4);//在sizeBuf[0]上或上MinorVersion左移4位
            // Only the low two bits of each version are kept. For example, PackageSize 16 has high
            // byte 0x00; MinorVersion 2 and MajorVersion 1 make it 0x20 | 0x40 = 0x60.
            sizeBuf[0] |= (byte)((MajorVersion & 0x3) << 6);
            Array.Copy(sizeBuf, 0, data, pos, 2);
            pos += 2;

            // 包序号
            data[pos] = No;
            pos += 1;

            // 低5位：msgID
            // bit5：分包标志
            data[pos] = (byte)(ID & 0x1F);
            // Masking to 5 bits caps IDs at 0x1F (MSGID_REPLY), leaving bit 5 free for the split
            // flag.
            if (Splited)
                data[pos] |= 0x20;
            pos += 1;

            //
            // 分包时写入分包数和分包序号
            //
            if (Splited)
            {
                Array.Copy(HELPER.UShort2ByteArray(BlockCount), 0, data, pos, 2);
                pos += 2;
                Array.Copy(HELPER.UShort2ByteArray(BlockIndex), 0, data, pos, 2);
                pos += 2;
            }
          
            // Only the header comes back; the caller appends the body and the check byte.
            return data;
        }

        /// <summary>
        /// 从收到的数据中解释出包裹头
        /// 只对包裹头进行反序列化到结构体操作
        /// </summary>
        /// <param name="data">源数据字节码</param>
        /// <param name="offset">源数据字节码偏移</param>
        /// <param name="size">源数据字节码尺寸</param>
        /// <returns></returns>
        public static KC501MessageHeader Deserialize(byte[] data, int offset, int size)
        {
            //
            // 如果要反序列化的包裹源数据为空，或者尺寸大于源数据字节码
            // 或者包头标志不是0x80，或者尺寸小于 最小包裹头长度
            // 5，那么返回反序列化失败，返回空值
            //
            if (data == null || data.Length < offset + size || data[offset] != 0x80 || size < KC501MessageHeader.MinSize)
                return null;

            //
            // 跳过包头标志0x80
            //
            int pos = offset + 1;

            //解释包裹头到结构体信息中
            KC501MessageHeader msg = new KC501MessageHeader();

            //
            // 把两个字节组织成ushort
            //
            msg.PackageSize = (ushort)HELPER.ByteArray2Short(data, pos, true);
            
            // PackageSize的最高4位
            // 向右12位
            byte sizebuf = (byte)((msg.PackageSize & 0xF000) >> 12);
            // The top nibble holds the version bits that Serialize OR'd in: bits 13-12 are minor
            // and bits 15-14 are major. For example, 0x6010 gives minor 2, major 1 and size 0x010
            // = 16.
            msg.MinorVersion = (byte)(sizebuf & 0x3);
            msg.MajorVersion = (byte)((sizebuf & 0xC) >> 2);

            //PackageSize的低12位
            msg.PackageSize = (ushort)(msg.PackageSize & 0xFFF);
            
            //存储计数点进入下个数据
            pos += 2;

            //反序列化包号
            msg.No = data[pos];
            pos += 1; 

            //
            // 分包标志和消息ID
            //
            msg.Splited = ((data[pos] & 0x20) >> 5 == 1);
            // The same byte gives both the split flag (bit 5) and the 5-bit ID; bits 7-6 are
            // ignored.
            msg.ID = (byte)(data[pos] & 0x1F);
            pos += 1;

            //
            // 如果是分包的话要进一步解释： 
            //
            if (msg.Splited)
            {
                //
                // 剩余字节要容纳分包数和分包序号（4个字节）才继续解释否则退出
                //
                if (size >= pos - offset + 4)
                {
                    //进一步解释并字节计数
                    msg.BlockCount = (ushort)HELPER.ByteArray2Short(data, pos, true);
                    pos += 2;
                    msg.BlockIndex = (ushort)HELPER.ByteArray2Short(data, pos, true);
                    pos += 2;
                }
                else
                {
                    //解释异常 
                    return null;
                }
            }            
            // Reaching this line means a full header was read. A split frame whose block fields
            // are cut off returned null above, which callers treat the same as too few bytes.
            return msg;
        }
        
        /// <summary>
        /// 返回数据正文的字节尺寸
        /// </summary>
        /// <returns></returns>
        public ushort GetContentSize()
        {
            // The body length is PackageSize minus the header and the check byte; for example, 16
            // unsplit gives 16 - 6 = 10. A PackageSize smaller than that would wrap in the ushort
            // cast, which is why KC501Message.Deserialize rejects such sizes first.
            return (ushort)(
                PackageSize - 1 //1byte:0x80                
                - 2 //2bytes:version+packagesize
                - 1 //byte:CheckSum
                - 2 //2bytes:packageno+flags+msgid
                - (Splited ? 4 : 0));
        }

        /// <summary>
        /// 返回包头的字节尺寸
        /// </summary>
        /// <returns></returns>
        public ushort GetHeadSize()
        {
            return (ushort)(KC501MessageHeader.MinSize
                + (Splited ? 4 : 0));
        }
    }





    public class KC501Message
    {
        /// <summary>
        /// These are PACKAGE_MAX_SIZE (512) minus the header (5 or 9 bytes) and the check byte.
        /// </summary>
        public const ushort MAX_DATA_SIZE_NOSPLITED = 506; 
        public const ushort MAX_DATA_SIZE_SPLITED   = 502;

        /// <summary>
        /// These values go into the header's 5-bit ID field.
        /// </summary>
        public const byte MSGID_HANDSHAKE     = 0;
        public const byte MSGID_DOWNLOAD      = 1;
        public const byte MSGID_RPC           = 2;
        public const byte MSGID_JUMP          = 3;
        public const byte MSGID_QUERY_MODE    = 4;
        public const byte MSGID_BIND          = 5;
        public const byte MSGID_QUERY_EXT_INFO = 6;
        public const byte MSGID_REPLY         = 0x1F;

        /* MODEL ID */
        public const byte MODEL_KC501 = 1;
        /* DOWNLOAD SUB MSGID DEFINE */
        public const byte DOWNLOAD_OTA = 0;
        public const byte DOWNLOAD_SCRIPT_CONFIG = 16;
        public const byte DOWNLOAD_SCRIPT_REGISTER = 17;
        public const byte DOWNLOAD_SCRIPT_CODE = 18;
        public const byte DOWNLOAD_PIN_MAP = 20;

        /* RPC SUB MSGID DEFINE */
        public const ushort RPC_IC_READ          = 1;
        public const ushort RPC_IC_WRITE         = 2;
        public const ushort RPC_KEY_READ         = 3;
        public const ushort RPC_KEY_WRITE        = 4;
        public const ushort RPC_WRITE_LOG        = 5;
        public const ushort RPC_CONFIRM_BOX      = 6;
        public const ushort RPC_SINGLE_TEXTBOX   = 7;
        public const ushort RPC_DROPDOWNLIST_RAW = 8;
        public const ushort RPC_DROPDOWNLIST_RES = 9;
        public const ushort RPC_INPUT_AUTO       = 10;
        public const ushort RPC_FIRMWARE_FUNC    = 11;
        public const ushort RPC_KEY_SCRIPT_FUNC  = 12;
        public const ushort RPC_IC_SCRIPT_FUNC	 = 14;
        public const ushort RPC_LOG_AUTO         = 13;
        public const ushort RPC_FETCH_RESULT	 = 0xFFE0;//65504
        public const ushort RPC_FETCH_SIZE = 0xFFE1;//65505

        /* OTA data define */
        public const byte OTA_MAIN  = 0;
        public const byte OTA_FPGA  = 1;
        public const byte OTA_CRYPT = 2;

        /* AREA TYPE */
        public const byte AREA_MAIN = 0;        
        public const byte AREA_BOOT = 1;

        /* MODE TYPE */
        public const byte MODE_BOOT    = 0;
        public const byte MODE_MAINAPP = 1;

        public KC501MessageHeader Header { get; set; }

        /// <summary>
        /// These are the body bytes; null serializes as an empty body.
        /// </summary>
        public byte[] data { get; set; }

        public byte[] Serialize()
        {         
            // 组成完整的包裹的数据 
            byte[] header = Header.Serialize(data == null ? 0 : data.Length);// 进入应用层包裹头
            // Header.Serialize must run before this line, because it sets PackageSize (header +
            // body + 1) that sizes the buffer.
            byte[] buf = new byte[Header.PackageSize]; // 包裹头尺寸，网络字节序列化    
            int pos = 0;
            
            // 数据报头
            System.Array.Copy(header, 0, buf, 0, header.Length);
            pos += header.Length;

            //数据正文
            if (data != null && data.Length != 0)
            {
                System.Array.Copy(data, 0, buf, pos, data.Length);
                pos += data.Length;
            }

            // 计算校验
            // message包裹包部的和值
            buf[pos] = HELPER.CalculateCRC(buf, 0, buf.Length - 1);

            // For example, a 10-byte unsplit body gives a 16-byte frame: bytes 0-4 are the header,
            // 5-14 the body, and byte 15 the check value over bytes 0-14.
            return buf;
        }

        /// <summary>
        /// This reads at most one frame at offset within size bytes. nextParseIndex tells the
        /// caller where to continue: offset + 1 to skip a stray byte or an impossible size, offset
        /// + PackageSize after a whole frame (good or bad check), or offset itself when more bytes
        /// are needed.
        /// </summary>
        public static KC501Message Deserialize(byte[] data, int offset, int size, out int nextParseIndex)
        {
            nextParseIndex = offset;

            //判断包裹头 
            if (data[offset] != 0x80)
            {
                nextParseIndex = offset + 1;
                return null;
            }

            // 丢包完全不能解释问题 
            if (size < 3)
                return null;

            //进包头信息解释成应用层包文
            KC501MessageHeader header = KC501MessageHeader.Deserialize(data, offset, size);
            // A null header means fewer than 5 bytes (9 if split) have arrived, so nextParseIndex
            // stays at offset to wait for more.
            if (header == null)   return null;

            // A package size below the header plus checksum is no frame: skip the start byte
            // and resync.
            if (header.PackageSize < header.GetHeadSize() + 1)
            {
                // For example, PackageSize 3 on an unsplit header (which needs at least 6) cannot
                // hold even the header and the check byte.
                nextParseIndex = offset + 1;
                return null;
            }

            //计算数据正文的长度
            ushort datasize = header.GetContentSize();

            //当前解析包行进起点,清除header后的数据       
            int pos = offset + header.GetHeadSize(); 
            
            // 包长&数据要求长度比较
            if (header.PackageSize <= size)
            {
                //记录下一个开始下一次解释包起点
                nextParseIndex = offset + header.PackageSize;
                    
                   
                // 解析包
                KC501Message message = new KC501Message() { Header = header, data = new byte[datasize] };
                // PackageSize <= size, together with the bounds check in the header parse, keeps
                // the body and the check byte inside the data.
                if (message.data.Length != 0)
                {
                    //把数据包抠出来
                    System.Array.Copy(data, pos, message.data, 0, message.data.Length);
                    pos += message.data.Length;
                }

                //计算网络数据包CRC and Compare，
                //如果最新指定的偏移起点包含一个完整而且正确的解释包
                //否则源数据肯定出现某种错误
                if (data[pos] != HELPER.CalculateCRC(data, offset, header.PackageSize - 1))
                {
                    // A check mismatch still leaves nextParseIndex past the whole frame, so the
                    // caller drops that frame rather than rescanning inside it.
                    return null; 
                }
                    
                //反序列化完成
                return message;
            }

            //数据不完整
            return null;
        }    
        
    }   
   

    /// <summary>
    /// Adapts single-frame parsing to a FormatArgs window (Data, Offset, Available) and records in
    /// Continue and NextPackageOffset how much of that window was used.
    /// </summary>
    public class KC501MessageFormater
    {
        public static KC501Message Deserialize(FormatArgs args)
        {
            // An empty window returns null without touching Continue or NextPackageOffset, so
            // those keep the values the previous call set.
            if (args == null || args.Data == null || args.Data.Length == 0 || args.Available == 0)
                return null;

            int parseIndex = args.Offset;

            //
            // 按照协议解释，返回解析出的消息
            //
            KC501Message msg = KC501Message.Deserialize(args.Data, args.Offset, args.Available, out parseIndex);

            //
            // A skipped stray byte or bad frame is passed over here, so a whole frame behind it
            // is still found in this call.
            //
            int start = args.Offset;
            // For example, with 20 bytes at Offset 0, a stray byte at 0 and then a 16-byte frame,
            // the first try returns parseIndex 1 and the retry at 1 finds the frame with
            // parseIndex 17. The loop stops when a try needs more data (parseIndex unchanged) or
            // reaches the window end.
            while (msg == null && parseIndex > start && parseIndex < args.Offset + args.Available)
            {
                start = parseIndex;
                msg = KC501Message.Deserialize(args.Data, start, args.Offset + args.Available - start, out parseIndex);
            }
            
            //
            // 解释失败！直接返回
            //
            if (msg == null)
            {
                // NextPackageOffset marks where unparsed data begins: the start of a partial
                // frame, or the window end when everything was skipped.
                args.Continue = true;
                args.NextPackageOffset = parseIndex;                   
                return null;
            }

            //
            // /* 解释成功 */
            // 
            args.Message = msg;

            // 如果解释有意义的数据尺寸size 
            // 大于解释过后整个包在整体数据中的尺寸，
            // 说明还至少有一个包内容没有解释 
            // 则true表示继续解释，利用FormatArgs 集合管理 
            args.Continue = args.Available > parseIndex - args.Offset;   
            
            // Continue is true when bytes remain past the frame. For example, with Offset 0 and
            // Available 20, a frame ending at 17 gives true (20 > 17), and one ending at 20 gives
            // false.
            args.NextPackageOffset = parseIndex;
            
            // 通过返回值，告诉调用者解释的情况
            return msg;
        }
    }  
}
