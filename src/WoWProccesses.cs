/*
 * Returns the IDs of running processes whose lower-cased name starts with "wow" and otherwise
 * holds only a suffix that IsInteger accepts, skipping those that IsWin64Emulator flags. A new
 * list is built on every read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Gold_Manager
{
    public static class WoWProccesses
    {

        public static List<int> PIDs
        {
            get
            {
                List<int> pidsList = new List<int>();

                foreach (Process p in Process.GetProcesses())
                {
                    string procName;
                    try
                    {
                        procName = p.ProcessName.ToLower();
                    }
                    catch (InvalidOperationException)
                    {
                        // Процесс уже завершился: Mono читает имя после снимка списка
                        continue;
                    }
                    // Replace strips every "wow", not only the prefix: "wow" leaves "", and
                    // "wowclassic" leaves "classic", which is rejected.
                    string procNumber = procName.Replace("wow", "");

                    if (procName.StartsWith("wow") && (procNumber == "" || procNumber.IsInteger()) && !Win64Emulator.IsWin64Emulator(p))
                    {
                        pidsList.Add(p.Id);
                    }
                }
                return pidsList;
            }
        }
    }
}
