using System.Linq;
using System.Text;
using System.IO;
using Mirorel.Enterprise;

namespace Mirorel.KC501.Studio.Configs
{
    /// <summary>
    /// 支持的芯片模型图片配置类
    /// </summary>
    public class ImageConfig
    {
        /// <summary>
        /// 芯片型号,也是产品的型号, 全局唯一, 要求使表名称相同
        /// </summary>
        public string model { get; set; }
        /// <summary>
        /// 该芯片或产品支持的图片集
        /// </summary>
        public ImageItem[] imgs { get; set; }

        /// <summary>
        /// 从文件信息读取图片配置
        /// </summary>
        /// <param name="path">编码格式要求使用 UTF8</param>
        /// <returns>返回图片配置对象</returns>
        public static ImageConfig[] LoadImageConfigFromFile(string path) {
            // The file is read as UTF-8; IO errors from File.ReadAllText propagate to the caller.
            return LoadImageConfigFromString(System.IO.File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// 从字符串加载图片单位
        /// </summary>
        /// <param name="config">用于加载的配置数据</param>
        /// <returns>返回加载后的配置</returns>
        public static ImageConfig[] LoadImageConfigFromString(string config) {
            // The JSON text must be a top-level array of image configurations.
            return HelperRoutines.DeserializeFromJSONEx<ImageConfig[]>(config);
        }

        /// <summary>
        /// 按照功能树节点，将目前节点或父节点中与图片集配置匹配的项
        /// </summary>
        /// <param name="node">功能树节点</param>
        /// <param name="source">图片集配置</param>
        /// <returns>返回匹配到的配置信息项，未匹配时返回空</returns>
        public static ImageConfig MatchFunctionNodeUp(FunctionNode node, ImageConfig[] source)
        {
            // Null or empty inputs return null, the same result as finding no match.
            if (node == null || source == null || source.Length == 0) {
                return null;
            }

            var p = node;
            while (p != null) {
                // Image sets are keyed by node id, not by the model property; the nearest ancestor
                // with an entry wins, and among duplicate models the first in the array is used.
                var nr = source.Where(item => item.model == p.id).FirstOrDefault();
                if (nr != null) {
                    return nr;
                }
                // The search climbs toward the root, so a child with no image set inherits its
                // ancestor's.
                p = p.parent;
            }

            return null;
        }
    }

    /// <summary>
    /// 支持的芯片模型图片
    /// </summary>
    public class ImageItem
    {
        /// <summary>
        /// 显示在界面并提供给用户选择的信息
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 图片相对路径或者嵌入资源路径，用于给界面显示
        /// </summary>
        public string img { get; set; }
    }
}
