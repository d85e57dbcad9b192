/*
 * Parses the parenthesized part of a tag into read and write items, each a pair of bytes written
 * as "page:size". A tag such as "X(R=1:4->(2:4,3:4);(W=5:4)" gives ReadExpr 1:4, ReadToExprs 2:4
 * and 3:4, and WriteExpr 5:4.
 */
using System;
using System.ComponentModel.Design.Serialization;

namespace Mirorel.KC501.Studio.Core
{
    public class ExprItem
    {
        public byte Page { get; set; }
        public byte Size { get; set; }
    }
    public class TagExpression
    {   
        public ExprItem ReadExpr { get; set; }
        public ExprItem[] ReadToExprs { get; set; }
        public ExprItem WriteExpr { get; set; }

        public static TagExpression Parse(string tag)
        {
            if (string.IsNullOrEmpty(tag))
                return null;
            var n = tag.IndexOf('(');
            // A tag without '(' gives null; parts with neither R= nor W= are skipped and leave
            // their properties null.
            if (n < 0) return null;
            var expr_str = tag.Substring(n);
            var exprStrs = expr_str.Split(';');
            TagExpression e = new TagExpression();
            foreach (var item in exprStrs)
            {
                // The > 0 test needs a character before "R=", which the leading '(' of each part
                // supplies. A read part must contain "->", or the lookup of index 1 throws.
                if (item.IndexOf("R=") > 0)
                {
                    var tmpStrs = item.Split(new string[] { "->" }, StringSplitOptions.RemoveEmptyEntries);
                    tmpStrs[0] = tmpStrs[0].Replace("(R=", "").Replace(")", "");
                    e.ReadExpr = ParseItem(tmpStrs[0]);
                    tmpStrs[1] = tmpStrs[1].Replace("(", "").Replace(")", "");
                    var ret_pair = tmpStrs[1].Split(',');
                    e.ReadToExprs = new ExprItem[ret_pair.Length];
                    for (int i = 0; i < ret_pair.Length; i++)
                    {
                        e.ReadToExprs[i] = ParseItem(ret_pair[i]);
                    }
                }
                else if (item.IndexOf("W=") > 0)
                {
                    var s = item.Replace("(W=", "").Replace(")", "");
                    e.WriteExpr = ParseItem(s);
                }
            }
            return e;
        }

        private static ExprItem ParseItem(string expr)
        {
            ExprItem o = new ExprItem();
            var pair = expr.Split(':');
            // Both numbers must parse as bytes from 0 to 255, and the pair must contain a ':';
            // otherwise Parse throws.
            o.Page = byte.Parse(pair[0]);
            o.Size = byte.Parse(pair[1]);            
            return o;
        }
    }
}
