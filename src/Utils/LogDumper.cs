/*
 * Writes named dump logs in the dump folder as "<name>.log". Each name gets one StreamWriter,
 * opened on first use, kept in a static map and not closed here. Every write is flushed at once.
 * DumpUnique writes an id's content only once per name, tracking ids in memory, so a reopened log
 * starts with an empty id set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Skins.Data;
using UnityEngine;

namespace Skins.Utils
{
    public static class LogDumper
    {
        static readonly Dictionary<string, StreamWriter> LogStreams = [];
        static readonly Dictionary<string, HashSet<int>> LoggedIds = [];

        public static void Dump(string name, string content, bool append = false)
        {
            if (!LogStreams.TryGetValue(name, out var sw))
            {
                // append matters only on the first call for a name; with false, any existing file
                // is truncated when it is opened.
                sw = new StreamWriter(Path.Combine(ModData.DumpFolder, $"{name}.log"), append);
                LogStreams[name] = sw;
                // The id set is created together with the writer, so LoggedIds[name] exists
                // whenever a stream does.
                LoggedIds[name] = [];
            }

            sw.WriteLine(content);
            sw.Flush();
        }

        public static void DumpUnique(string name, int id, string content, bool append = false)
        {
            if (!LogStreams.TryGetValue(name, out var sw))
            {
                sw = new StreamWriter(Path.Combine(ModData.DumpFolder, $"{name}.log"), append);
                LogStreams[name] = sw;
                LoggedIds[name] = [];
            }

            if (!LoggedIds[name].Contains(id))
            {
                sw.WriteLine(content);
                sw.Flush();
                LoggedIds[name].Add(id);
            }
        }
    }
}
