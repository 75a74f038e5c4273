/*
 * One grid row: the start address of sixteen bytes and a fresh array copy of their two-character
 * hex strings.
 */
using System;
using System.Linq;

namespace EEPROMFileGenerator
{
    public class MemoryDataStruct
    {
        public int Address { get; set; }
        public string[] Data { get; set; }

        public MemoryDataStruct(int addr, String[] data)
        {
            Address = addr;
            Data = data.ToArray();
        }
    }
}
