using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;

namespace Standard
{
    /// <summary>
    /// Shows a JSON or BSON document as a tree, on XMLView's tree, footer and menu: objects and
    /// arrays are nodes with children, scalars read name=value.
    /// </summary>
    public class JSONView : XMLView
    {
        internal NoToolTipTreeView tvJSON { get { return tvXML; } }

        /// <summary>
        /// 55 for MIME types naming json, bson or javascript, else -1. Like the XML tabs, the
        /// match is case-sensitive.
        /// </summary>
        public static int ScoreForMIME(string sMIMEType)
        {
            if (sMIMEType.Contains("json") || sMIMEType.Contains("bson") || sMIMEType.Contains("javascript")) return 55;
            return -1;
        }

        /// <summary>
        /// Throws on text that is not one whole JSON value.
        /// </summary>
        public void SetJSON(string sJSON)
        {
            JToken oToken = JsonConvert.DeserializeObject<JToken>(sJSON, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            if (null == oToken) throw new FormatException("No JSON value was found.");
            ShowToken(oToken);
        }

        public void SetBSON(byte[] arrBSON)
        {
            using (BsonDataReader oReader = new BsonDataReader(new MemoryStream(arrBSON)))
            {
                ShowToken(JToken.ReadFrom(oReader));
            }
        }

        private void ShowToken(JToken oToken)
        {
            Clear();
            TreeNode tNode = new TreeNode("JSON");
            uint iNodeCount = 0;
            AddChildren(tNode, oToken, ref iNodeCount);

            BeginUpdate();
            tvXML.Nodes.Add(tNode);
            // Like XMLView, trees under 2000 nodes are expanded fully, larger ones one level.
            if (iNodeCount < 2000) tNode.ExpandAll(); else tNode.Expand();
            tNode.EnsureVisible();
            EndUpdate();
        }

        private static void AddChildren(TreeNode oParent, JToken oToken, ref uint iNodeCount)
        {
            if (!(oToken is JContainer))
            {
                AddNode(oParent, null, oToken, ref iNodeCount);
                return;
            }
            foreach (JToken oChild in oToken.Children())
            {
                JProperty oProperty = oChild as JProperty;
                AddNode(oParent, (oProperty == null) ? null : oProperty.Name, (oProperty == null) ? oChild : oProperty.Value, ref iNodeCount);
            }
        }

        /// <summary>
        /// Array items have no name: a container item reads {} or [], a scalar item its value.
        /// </summary>
        private static void AddNode(TreeNode oParent, string sName, JToken oValue, ref uint iNodeCount)
        {
            TreeNode oNode = new TreeNode();
            oParent.Nodes.Add(oNode);
            iNodeCount++;
            if (oValue is JContainer)
            {
                CommonMethods.SetTreeNodeLimitedText(oNode, sName ?? ((oValue is JArray) ? "[]" : "{}"));
                AddChildren(oNode, oValue, ref iNodeCount);
                return;
            }
            string sValue = (oValue.Type == JTokenType.String) ? (string)oValue : oValue.ToString(Formatting.None);
            CommonMethods.SetTreeNodeLimitedText(oNode, (sName == null) ? sValue : sName + "=" + sValue);
        }
    }
}
