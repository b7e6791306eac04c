using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace REPO_FontChanger
{
    /// <summary>
    /// Reads human-readable family/subfamily names from the SFNT 'name' table of
    /// a .ttf / .otf file. Prefers Windows/Unicode Japanese, then Windows/Unicode
    /// English (US), then any other Windows/Unicode language, then Macintosh Roman.
    /// For collections (.ttc), every face is read.
    /// </summary>
    internal static class FontNameReader
    {
        /// <returns>list of (family, subfamily) — one per face in the file.</returns>
        public static List<KeyValuePair<string, string>> Read(string path)
        {
            var result = new List<KeyValuePair<string, string>>();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var br = new BinaryReader(fs))
            {
                // A collection starts with the 'ttcf' tag; any other value is taken as a single
                // face whose header sits at offset 0.
                uint tag = ReadU32(br);
                const uint TTCF = 0x74746366; // 'ttcf'

                if (tag == TTCF)
                {
                    // Skips the collection version field.
                    ReadU32(br);
                    uint numFonts = ReadU32(br);
                    // Caps the face count at 64 so a corrupt header cannot force a huge array
                    // allocation.
                    if (numFonts > 64) numFonts = 64; // sanity guard
                    uint[] offsets = new uint[numFonts];
                    for (int i = 0; i < numFonts; i++) offsets[i] = ReadU32(br);
                    foreach (uint off in offsets)
                        result.Add(ReadFace(br, off));
                }
                else
                {
                    // Single font at offset 0.
                    result.Add(ReadFace(br, 0));
                }
            }
            return result;
        }

        private static KeyValuePair<string, string> ReadFace(BinaryReader br, long faceOffset)
        {
            // numTables follows the 4-byte sfnt version, and the table records begin at byte 12,
            // after the three search fields.
            br.BaseStream.Position = faceOffset + 4;
            ushort numTables = ReadU16(br);
            br.BaseStream.Position = faceOffset + 12;
            // Table records.
            long nameOffset = -1;
            for (int i = 0; i < numTables; i++)
            {
                // Each record is 16 bytes: tag, checksum, offset, length; only tag and offset are
                // kept.
                uint tagIdent = ReadU32(br);
                ReadU32(br);
                // Table offsets are counted from the file start, not the face start, which is why
                // faceOffset is not added.
                uint offset   = ReadU32(br);
                ReadU32(br);
                // 'name' tag in big-endian = 0x6E616D65
                if (tagIdent == 0x6E616D65) nameOffset = offset;
            }
            // A face without a name table still yields one entry, with null names, so each face
            // keeps its place in the list.
            if (nameOffset < 0) return new KeyValuePair<string,string>(null, null);

            br.BaseStream.Position = nameOffset;
            // Skips the name table format field.
            ReadU16(br);
            ushort count = ReadU16(br);
            ushort stringOffset = ReadU16(br);

            // Read all name records.
            var records = new List<int[]>(); // {platformId, encodingId, languageId, nameId, length, offset}
            for (int i = 0; i < count; i++)
            {
                records.Add(new int[] {
                    ReadU16(br), ReadU16(br), ReadU16(br), ReadU16(br), ReadU16(br), ReadU16(br)
                });
            }

            // Name string offsets are relative to this storage base. For example, a table at 400
            // with stringOffset 126 puts a record with offset 10 at byte 536.
            long strBase = nameOffset + stringOffset;
            // nameId 16 = typographic family, 17 = typographic subfamily.
            // nameId  1 = family            , 2 = subfamily.
            string family = Pick(br, strBase, records, 16) ?? Pick(br, strBase, records, 1);
            string sub    = Pick(br, strBase, records, 17) ?? Pick(br, strBase, records, 2);
            return new KeyValuePair<string,string>(family, sub);
        }

        private static string Pick(BinaryReader br, long strBase, List<int[]> records, int nameId)
        {
            // Prefer Japanese, then English locale when possible.
            int[] best = null;
            int bestScore = -1;
            foreach (var r in records)
            {
                if (r[3] != nameId) continue;
                int score;
                if (r[0] == 3 || r[0] == 0)       // Windows or Unicode
                {
                    if (r[2] == 0x0411) score = 3; // Japanese
                    else if (r[2] == 0x0409) score = 2; // English US
                    else score = 1;
                }
                else if (r[0] == 1 && r[1] == 0) // Mac ASCII
                {
                    score = 0;
                }
                else continue;
                // The strict comparison keeps the first record on ties, so file order decides
                // between equal scores.
                if (score > bestScore) { bestScore = score; best = r; }
            }
            if (best == null) return null;
            br.BaseStream.Position = strBase + best[5];
            byte[] bytes = br.ReadBytes(best[4]);
            string s;
            // Platforms 0 and 3 store UTF-16 big-endian; Mac Roman bytes are decoded as ASCII, so
            // non-ASCII characters become '?'.
            if (best[0] == 3 || best[0] == 0) s = Encoding.BigEndianUnicode.GetString(bytes);
            else s = Encoding.ASCII.GetString(bytes);
            s = s.Trim('\0', ' ');
            // A string that is empty after trimming counts as absent, so the caller's fallback to
            // the next name id is used.
            return s.Length == 0 ? null : s;
        }

        private static ushort ReadU16(BinaryReader br)
        {
            byte[] b = br.ReadBytes(2);
            // SFNT data is big-endian, so the first byte is the high byte.
            return (ushort)((b[0] << 8) | b[1]);
        }

        private static uint ReadU32(BinaryReader br)
        {
            byte[] b = br.ReadBytes(4);
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
    }
}
