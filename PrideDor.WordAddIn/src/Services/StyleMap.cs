/*
 * Pairs each catalog style key with Word's built-in style enumeration and the name that style has
 * in the document XML, for four heading levels and Normal. GetBuiltIn searches this fixed table in
 * order and throws ArgumentException for an unknown key, so callers also use it as a check.
 */
using System;
using System.Collections.Generic;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services;

internal sealed class StyleMap
{
    internal static readonly IReadOnlyList<StyleMap> All = Array.AsReadOnly(new[]
    {
        new StyleMap("Heading1", Word.WdBuiltinStyle.wdStyleHeading1, "heading 1"),
        new StyleMap("Heading2", Word.WdBuiltinStyle.wdStyleHeading2, "heading 2"),
        new StyleMap("Heading3", Word.WdBuiltinStyle.wdStyleHeading3, "heading 3"),
        new StyleMap("Heading4", Word.WdBuiltinStyle.wdStyleHeading4, "heading 4"),
        new StyleMap("Normal", Word.WdBuiltinStyle.wdStyleNormal, "Normal")
    });

    private StyleMap(string key, Word.WdBuiltinStyle builtIn, string xmlName)
    {
        Key = key;
        BuiltIn = builtIn;
        XmlName = xmlName;
    }

    internal string Key { get; }
    internal Word.WdBuiltinStyle BuiltIn { get; }
    internal string XmlName { get; }

    internal static Word.WdBuiltinStyle GetBuiltIn(string key)
    {
        for (var index = 0; index < All.Count; index++)
        {
            // Keys match case-sensitively, so "heading1" is not found and throws.
            if (string.Equals(All[index].Key, key, StringComparison.Ordinal))
            {
                return All[index].BuiltIn;
            }
        }

        throw new ArgumentException($"未知样式键：{key}", nameof(key));
    }
}
