/*
 * Builds raw SMBIOS tables byte by byte and feeds them to ParseRAWBIOSData, checking that the
 * baseboard manufacturer and the 0x8F firmware string are picked out, and that absent structures
 * or string number 0 leave them empty.
 */
using System.Collections.Generic;
using System.Text;
using Intel_ME_Critical_FW_Update;
using Xunit;

public class SMBIOSDataTests
{
    // One structure: 4-byte header, the rest of the formatted area, then the string set.
    private static IEnumerable<byte> Structure(byte type, byte[] formatted, params string[] strings)
    {
        // The length byte counts the header too, so a type 2 with four formatted bytes gets length
        // 8 and its strings start eight bytes in.
        var bytes = new List<byte> { type, (byte)(4 + formatted.Length), 0, 0 };
        bytes.AddRange(formatted);
        foreach (string s in strings)
        {
            bytes.AddRange(Encoding.ASCII.GetBytes(s));
            bytes.Add(0);
        }
        // A structure without strings still ends in two NULs, matching the parser's skip of 2 for
        // an empty set.
        if (strings.Length == 0)
        {
            bytes.Add(0);
        }
        bytes.Add(0);
        return bytes;
    }

    [Fact]
    public void TableGivesBoardMakerAndMEVersion()
    {
        var table = new List<byte>();
        table.AddRange(Structure(0, new byte[14], "BIOS vendor"));
        // Manufacturer is string number 2, Product string number 1.
        table.AddRange(Structure(2, new byte[] { 2, 1, 0, 0 }, "B760M", "PELRAVEL"));
        // Only the first string of the 0x8F structure is read, so "other" must not replace it.
        table.AddRange(Structure(0x8F, new byte[2], "MEFW-16.1.25.1932", "other"));
        table.AddRange(Structure(127, new byte[0]));
        // A structure after the end marker is not read.
        table.AddRange(Structure(2, new byte[] { 1 }, "AFTER END"));

        var data = new EX_SMBIOSData();
        data.ParseRAWBIOSData(table.ToArray());

        Assert.Equal("PELRAVEL", data._SMBIOS_TYPE_2.Manufacturer);
        Assert.Equal("MEFW-16.1.25.1932", data._SMBIOS_TYPE_8F.MEFW);
    }

    [Fact]
    public void MissingStructuresOrStringsGiveEmptyStrings()
    {
        var table = new List<byte>();
        table.AddRange(Structure(1, new byte[4], "System"));
        // String number 0 means the board names no manufacturer.
        table.AddRange(Structure(2, new byte[] { 0 }));
        table.AddRange(Structure(127, new byte[0]));

        var data = new EX_SMBIOSData();
        data.ParseRAWBIOSData(table.ToArray());

        Assert.Equal("", data._SMBIOS_TYPE_2.Manufacturer);
        Assert.Equal("", data._SMBIOS_TYPE_8F.MEFW);
    }

    [Fact]
    public void FailedQueryLeavesStringsEmpty()
    {
        var data = new EX_SMBIOSData();
        // With bThrow false any query exception is swallowed, so the strings keep their initial
        // empty values when the query fails.
        data.QueryRAWBIOSData(false);

        Assert.Equal("", data._SMBIOS_TYPE_2.Manufacturer);
        Assert.Equal("", data._SMBIOS_TYPE_8F.MEFW);
    }
}
