/*
 * Reads single values from INI-style text files by scanning lines top to bottom, with the model
 * configuration path kept in a static field that callers pass in.
 */
using System;
using System.IO;

namespace GeneralLib
{
    public static class IniFile
    {
        /// <summary>
        ///  机种配置文件，默认为当前目录下的Config/ModelConfig.ini，主程序可另行指定
        /// </summary>
        public static string ModelConfigIniFilePath = Path.Combine(Environment.CurrentDirectory, "Config", "ModelConfig.ini");

        /// <summary>
        ///  读取INI文件中[Section]下Key的值；文件、Section或Key不存在时返回Default
        /// </summary>
        public static string ReadINI(string Section, string Key, string Default, string FilePath)
        {
            // A missing file returns Default rather than throwing.
            if (!File.Exists(FilePath)) return Default;

            string Current_Section = "";
            foreach (string Raw_Line in File.ReadAllLines(FilePath))
            {
                string Line = Raw_Line.Trim();
                // Equal_Index > 0 skips lines that start with '=', and because the split is at the
                // first '=' the value may itself contain '='.
                int Equal_Index = Line.IndexOf('=');

                // Only ';' marks a comment.
                if (Line.StartsWith(";")) continue;
                // The first matching key wins: for "[A]" then "k = x:1", ReadINI("a","K",...)
                // returns "x:1", and later duplicates are never reached.
                if (Line.StartsWith("[") && Line.EndsWith("]"))
                    Current_Section = Line.Substring(1, Line.Length - 2).Trim();
                else if (Equal_Index > 0 && Current_Section.Equals(Section, StringComparison.OrdinalIgnoreCase)
                    && Line.Substring(0, Equal_Index).Trim().Equals(Key, StringComparison.OrdinalIgnoreCase))
                    return Line.Substring(Equal_Index + 1).Trim();
            }
            return Default;
        }
    }
}
