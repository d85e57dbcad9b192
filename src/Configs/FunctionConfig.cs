/*
 * Builds a tree of FunctionNode objects from JSON text. The top-level arrays "ics" and "keys" each
 * become a made-up root node whose children are their parsed elements. ParseNode reads a node's
 * optional settings and follows its "children" value, which names another top-level array of the
 * same document, and recurses through such references. Each child's parent is set right after it
 * is parsed, so every node except the two roots links back up the tree.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Mirorel.Enterprise;

namespace Mirorel.KC501.Studio.Configs
{
    public class FunctionConfig
    {
        /// <summary>
        /// ics and keys stay null when the document has no key of that name.
        /// </summary>
        public FunctionNode ics { get; set; }
        public FunctionNode keys { get; set; }

        public static FunctionConfig LoadFromString(string json)
        {
            // Null or empty text, or a document that does not deserialize to a JSON token, gives
            // null rather than an empty config.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            JsonSerializer ser = new JsonSerializer();
            JsonTextReader reader = new JsonTextReader(new StringReader(json));
            Newtonsoft.Json.Linq.JToken root = ser.Deserialize(reader) as Newtonsoft.Json.Linq.JToken;
            if (root == null)
            {
                return null;
            }            

            FunctionConfig funcConfig = new FunctionConfig();
           
            // A missing "ics" key gives null here and leaves ics null; a key that is present must
            // hold an array, or the cast throws.
            Newtonsoft.Json.Linq.JArray icNodes = (Newtonsoft.Json.Linq.JArray)root["ics"];
            if (icNodes != null)
            {
                funcConfig.ics = new FunctionNode() {                                    
                    id = "ics",
                    name = "ics",
                    children = new FunctionNode[icNodes.Count]
                };
                for (int i = 0; i < icNodes.Count; i++)
                {
                    var node = icNodes[i];
                    funcConfig.ics.children[i] = ParseNode(root, node);
                    funcConfig.ics.children[i].parent = funcConfig.ics;
                }
            }
            // Same steps as for "ics", with the elements of "keys" parsed against the same root.
            Newtonsoft.Json.Linq.JArray keyNodes = (Newtonsoft.Json.Linq.JArray)root["keys"];
            if (keyNodes != null)
            {
                funcConfig.keys = new FunctionNode() {                                    
                    id = "keys",
                    name = "keys",
                    children = new FunctionNode[keyNodes.Count]
                };
                for (int i = 0; i < keyNodes.Count; i++)
                {
                    var node = keyNodes[i];
                    funcConfig.keys.children[i] = ParseNode(root, node);
                    funcConfig.keys.children[i].parent = funcConfig.keys;
                }
            }
            return funcConfig;
        }

        /// <summary>
        /// jsonObj is always the document root, since a node's children are looked up by name at
        /// the top level rather than nested inside the node. Every node needs "id", "name" and
        /// "children" keys; the other keys are copied only when present, so absent ones keep the
        /// field's default.
        /// </summary>
        private static FunctionNode ParseNode(Newtonsoft.Json.Linq.JToken jsonObj, Newtonsoft.Json.Linq.JToken token)
        {
            if (token == null)
                return null;
            FunctionNode node = new FunctionNode()
            {
                id = token["id"].Value<string>(),
                name = token["name"].Value<string>()
            };

            if (token["script"] != null)
            {
                node.script = token["script"].Value<string>();
            }
            if (token["func"] != null)
            {
                node.func = token["func"].Value<string>();
            }
            if (token["vehicle"] != null)
            {
                node.vehicle = token["vehicle"].Value<string>();
            }
            if (token["vehicle_id"] != null)
            {
                node.vehicle_id = token["vehicle_id"].Value<int>();
            }
            // freq, baud, mode, vcc, addr and size are read as uint, bread and bwrite as ushort,
            // and stype as byte.
            if (token["freq"] != null)
            {
                node.freq = token["freq"].Value<uint>();
            }
            if (token["baud"] != null)
            {
                node.baud = token["baud"].Value<uint>();
            }
            if (token["mode"] != null)
            {
                node.mode = token["mode"].Value<uint>();
            }
            if (token["vcc"] != null)
            {
                node.vcc = token["vcc"].Value<uint>();
            }
            if (token["model"] != null)
            {
                node.model = token["model"].Value<string>();
            }
            if (token["addr"] != null)
            {
                node.addr = token["addr"].Value<uint>();
            }
            if (token["size"] != null)
            {
                node.size = token["size"].Value<uint>();
            }
            if (token["bread"] != null)
            {
                node.bread = token["bread"].Value<ushort>();
            }
            if (token["bwrite"] != null)
            {
                node.bwrite = token["bwrite"].Value<ushort>();
            }
            if (token["stype"] != null)
            {
                node.stype = token["stype"].Value<byte>();
            }

            // children holds the name of a top-level array, so {"id":"a","children":"a_sub"} takes
            // its children from root["a_sub"]; an empty name or a name with no array gives an
            // empty array rather than null.
            string children = token["children"].Value<string>();
            if (string.IsNullOrEmpty(children))
            {
                node.children = new FunctionNode[0];
            }
            else
            {
                Newtonsoft.Json.Linq.JArray childNodes = (Newtonsoft.Json.Linq.JArray)jsonObj[children];
                if (childNodes == null)
                {
                    node.children = new FunctionNode[0];
                }
                else
                {
                    // Each reference parses the named array afresh, so two nodes that name the
                    // same array get separate child objects with different parents.
                    node.children = new FunctionNode[childNodes.Count];
                    for (int i = 0; i < childNodes.Count; i++)
                    {
                        node.children[i] = ParseNode(jsonObj, childNodes[i]);
                        node.children[i].parent = node;
                    }
                }
            }

            return node;
        }
    }
}
