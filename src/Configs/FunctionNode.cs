using System;
using Newtonsoft.Json;
using Mirorel.Enterprise;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Configs
{
    /// <summary>
    /// 功能树节点类型
    /// 该节点用于描述上位机当前支持的功能项（脚本 + 数据读写逻辑）
    /// 功能树节点必须组成树形结构，禁止任何环形引用
    /// </summary>
    public class FunctionNode
    {
        /// <summary>
        /// 唯一标识，可用于在脚本中标记当前节点
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 功能节点的名称，可能需要显示给用户
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 功能树节点对应的底层脚本，其返回结果为 JSON 对象
        /// 其中 data_in 表示输入数据
        /// 其中 data_out 表示输出数据
        /// </summary>
        public string script { get; set; }

        /// <summary>
        /// 功能树节点可用的函数列表，具体函数调用方式请参考 JavaScript 脚本要点
        /// 该函数列表中的函数内容，会采用编译模式加载，通过 OOB 脚本可以调用函数列表中的函数
        /// 函数内部也可以继续调用 OOB 脚本，但是子节点声明的编译代码不能反向被调用
        /// </summary>
        public string func { get; set; }

        /// <summary>
        /// 父节点，只有根节点的父节点为空
        /// </summary>
        public FunctionNode parent { get; set; }

        /// <summary>
        /// 当前功能树节点的子节点列表
        /// </summary>
        public FunctionNode[] children { get; set; }

        /// <summary>
        /// 当前功能树节点机动车辆厂家标识，如果没有实际意义，可以为空
        /// </summary>
        public string vehicle { get; set; }

        /// <summary>
        /// 当前功能树节点机动车辆数据库标识，该值可供插件使用，如果没有可以使用 -1
        /// </summary>
        public int vehicle_id { get; set; }

        /// <summary>
        /// 通信频率，如果为 0 则表示不可用，如果可用，那么将会强制使用该通信频率
        /// （特别说明，该通信频率为毫秒为单位）
        /// </summary>
        public uint freq { get; set; }

        /// <summary>
        /// 串口通信的比特率，如果为 0 则表示不可用
        /// 一旦用户在连接界面选定了当前功能软件包，那么系统接口将会强制使用这个比特率
        /// 系统界面连接时，整个设备只工作当前功能节点包，不能混用不同的功能节点
        /// </summary>
        public uint baud { get; set; }

        /// <summary>
        /// 串口通信的模式，由 Parity 和 Stopbit 共同确认，当该值为 0 时表示不可用
        /// 一旦用户在连接界面选定了当前功能软件包，那么系统接口将会强制使用这个比特率
        /// 系统界面连接时，整个设备只工作当前功能节点包，不能混用不同的功能节点
        /// | 15-12 | 11-8 | 76 | 5 | 432 | 10 |
        /// 奇偶(15-12) | 停止位(11-8) | Sub Mode | 双工标志(5) | Parity(432) | RTS Control(10)
        /// 奇偶，0 无，1 奇校验，2 偶校验，3 保留
        /// 停止位，1 一位，3 两位
        /// Sub Mode，0 默认模式
        /// 双工标志，1 强制双工模式
        /// Parity，000 8 Data Bits，001 9 Data Bits
        /// 100 SPARITY_MARK
        /// 101 SPARITY_SPACE
        /// 00 RTS_CONTROL_DISABLE
        /// 01 RTS_CONTROL_ENABLE
        /// </summary>
        public uint mode { get; set; }

        /// <summary>
        /// 芯片工作电压，0 表示 5V，1 表示 3.3V
        /// </summary>
        public uint vcc { get; set; }

        /// <summary>
        /// 功能树节点的芯片型号，即生成图片路径使用的值
        /// </summary>
        public string model { get; set; }

        /// <summary>
        /// 功能树节点读写数据的地址，不再关心实际的芯片容量，地址空间完全供脚本使用
        /// </summary>
        public uint addr { get; set; }

        /// <summary>
        /// 功能树节点读写数据的大小，不再关心实际的芯片容量，地址空间完全供脚本使用
        /// </summary>
        public uint size { get; set; }

        /// <summary>
        /// 功能树节点读数据的最大尺寸，通过该设置可以控制数据的最大读取块尺寸
        /// </summary>
        public ushort bread { get; set; }

        /// <summary>
        /// 功能树节点写数据的最大尺寸，通过该设置可以控制数据的最大写入尺寸
        /// </summary>
        public ushort bwrite { get; set; }

        /// <summary>
        /// ECU 型号
        /// </summary>
        public byte stype { get; set; }

        /// <summary>
        /// 尝试转换当前节点的芯片容量
        /// 容量取自节点标识中最后一个下划线之后的部分，例如 8Kx8、512(2.5-5.5V) 或 4K
        /// </summary>
        /// <returns>返回芯片容量，如果无法转换返回 0</returns>
        public int TryParseCapacity()
        {
            // Taking the text after the last underscore means "CHIP_8Kx8" yields "8Kx8"; an id
            // with no underscore, or one that starts with it, gives 0 rather than parsing the
            // whole id.
            var dIdx = id.LastIndexOf('_');
            if (dIdx <= 0)
            {
                return 0;
            }
            // An id ending in an underscore leaves an empty suffix, which is rejected just below
            // so the base parser never sees an empty string.
            var strCap = id.Substring(dIdx + 1);
            if (string.IsNullOrEmpty(strCap))
            {
                return 0;
            }
            // The 'x' check runs before the '(' check, so "512(2.5-5.5V)x8" goes to the 'x'
            // branch, and its left part "512(2.5-5.5V)" fails int parsing and gives 0.
            dIdx = strCap.IndexOf('x');
            if (dIdx > -1)
            {
                return TryParseCapacityWithWidth(strCap);
            }
            dIdx = strCap.IndexOf('(');
            if (dIdx > -1)
            {
                return TryParseCapacityWithVoltage(strCap);
            }
            return TryParseCapacityBase(strCap);
        }
        /// <summary>
        /// A single K or M suffix, either case, scales by 1024 or 1024*1024: "8K" gives 8192 and
        /// "4M" gives 4194304; anything that is not an integer gives 0. The multiply is unchecked,
        /// so a large M value such as "4096M" wraps.
        /// </summary>
        private int TryParseCapacityBase(string capExpr) {
            var nout = 0;
            if (capExpr.EndsWith("K") || capExpr.EndsWith("k")) {
                // When TryParse fails it sets nout to 0, so the method still returns 0 on bad
                // input.
                if (int.TryParse(capExpr.Substring(0, capExpr.Length - 1), out nout)) {
                    nout *= 1024;
                }
            }
            else if (capExpr.EndsWith("M") || capExpr.EndsWith("m")) {
                if (int.TryParse(capExpr.Substring(0, capExpr.Length - 1), out nout)) {
                    nout *= 1024 * 1024;
                }
            }
            else {
                int.TryParse(capExpr, out nout);
            }
            return nout;
        }

        /// <summary>
        /// 尝试处理 8Kx8 格式的尺寸
        /// </summary>
        private int TryParseCapacityWithWidth(string cap)
        {
            // A leading 'x' (index 0) leaves nothing before it to parse, so it is treated as
            // unparseable.
            if (string.IsNullOrEmpty(cap) || cap.IndexOf('x') <= 0)
            {
                return 0;
            }
            var index = cap.IndexOf('x');
            // Only the part before the first 'x' is the capacity, and the word width after it is
            // dropped: "8Kx8" gives "8K", which is 8192.
            var capExpr = cap.Substring(0, index);
            return TryParseCapacityBase(capExpr);
        }

        /// <summary>
        /// 尝试处理 512(2.5-5.5V)x8 格式的尺寸
        /// </summary>
        private int TryParseCapacityWithVoltage(string cap)
        {
            // A leading '(' leaves no count before it, so the result is 0.
            if (string.IsNullOrEmpty(cap) || cap.IndexOf('(') <= 0)
            {
                return 0;
            }
            var index = cap.IndexOf('(');
            // The bracketed voltage range is dropped: "512(2.5-5.5V)" gives "512", which is 512.
            var capExpr = cap.Substring(0, index);
            return TryParseCapacityBase(capExpr);
        }

        /// <summary>
        /// 查找当前节点上溯的第一个具有有效脚本的节点
        /// </summary>
        /// <returns>返回查找到的脚本，如果未找到，则返回空</returns>
        public string FindValidScript()
        {
            // The node's own script wins over any ancestor's; an empty string counts as missing,
            // the same as null.
            if (!string.IsNullOrEmpty(script))
            {
                return script;
            }
            // The walk assumes the tree has no cycles, as the class summary requires; a cycle
            // would loop forever.
            var p = parent;
            while (p != null)
            {
                if (!string.IsNullOrEmpty(p.script))
                {
                    return p.script;
                }
                p = p.parent;
            }
            return null;
        }

        /// <summary>
        /// 查找当前节点上溯的第一个具有有效脚本的节点
        /// </summary>
        /// <returns>返回查找到的节点，如果未找到，则返回空</returns>
        public FunctionNode FindValidScriptNode()
        {
            // This applies the same search rule as FindValidScript but returns the owning node, so
            // callers can also read that node's func and settings.
            if (!string.IsNullOrEmpty(script))
            {
                return this;
            }
            var p = parent;
            while (p != null)
            {
                if (!string.IsNullOrEmpty(p.script))
                {
                    return p;
                }
                p = p.parent;
            }
            return null;
        }

        /// <summary>
        /// 查找当前节点上溯的根节点
        /// </summary>
        /// <returns>返回查找到的节点，如果未找到，则返回空</returns>
        public FunctionNode FindRootNode()
        {
            // A node with no parent is its own root.
            if (parent == null)
            {
                return this;
            }
            var p = parent;
            while (p != null)
            {
                // The loop stops at the ancestor whose parent is null, so p is never null on
                // return; the method can only return null if the loop fails to end on a cyclic
                // tree.
                if (p.parent == null)
                {
                    break;
                }
                p = p.parent;
            }
            return p;
        }

        /// <summary>
        /// 查找当前节点是否为指定分类包含的节点
        /// </summary>
        /// <param name="categoryName">指定的分类</param>
        public bool IsCategory(string categoryName)
        {
            // The check includes the node itself, so a node whose id equals categoryName counts as
            // part of that category.
            if (string.IsNullOrEmpty(categoryName))
                return false;
            FunctionNode node = this;
            while (node != null)
            {
                // Matching is exact and case-sensitive on id, not name.
                if (node.id == categoryName)
                    return true;
                node = node.parent;
            }
            return false;
        }
    }
}
