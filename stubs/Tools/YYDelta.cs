// Stand-in for the outside Tools library's YYDelta, which can't be had here. It expands a delta
// file of its own plain binary format, written with .NET's BinaryWriter (little-endian integers,
// strings as a 7-bit encoded byte count followed by UTF-8):
//
//   string  "YYDELTA1"
//   int32   number of files, then for each file:
//     string  its path relative to the install folder, '/' between folders
//     int32   number of instructions, then for each instruction:
//       byte  0 = COPY: int64 offset, int64 length; bytes of the installed (source) file
//             1 = ADD:  int32 length, then that many literal bytes
//
// The new file is the instructions' bytes in order. A file whose instructions hold no COPY
// needs no source file. Nothing is written unless the whole delta applies.
using System;
using System.Collections.Generic;
using System.IO;

namespace Tools
{
    public static class YYDelta
    {
        const string Magic = "YYDELTA1";

        /// <summary>
        /// Builds in _destDir every file that _deltaFile names, from the file of the same relative
        /// path in _sourceDir. false, with the reason sent to _log, when the delta can't be applied.
        /// </summary>
        public static bool expand(string _deltaFile, string _sourceDir, string _destDir, Action<string, long, long> _progress, Action<string> _log)
        {
            try
            {
                using (var delta = new BinaryReader(File.OpenRead(_deltaFile)))
                {
                    long totalLen = delta.BaseStream.Length;
                    if (delta.ReadString() != Magic)
                    {
                        _log(string.Format("{0} is not a delta file", _deltaFile));
                        return false;
                    }
                    int numFiles = delta.ReadInt32();
                    var built = new List<KeyValuePair<string, byte[]>>();
                    for (int f = 0; f < numFiles; ++f)
                    {
                        string relPath = delta.ReadString();
                        _progress(relPath, delta.BaseStream.Position, totalLen);
                        string sourcePath = Path.Combine(_sourceDir, relPath);
                        byte[] source = null;
                        var dest = new MemoryStream();
                        int numOps = delta.ReadInt32();
                        for (int i = 0; i < numOps; ++i)
                        {
                            byte op = delta.ReadByte();
                            if (op == 0)
                            {
                                long offset = delta.ReadInt64();
                                long length = delta.ReadInt64();
                                if (source == null)
                                {
                                    if (!File.Exists(sourcePath))
                                    {
                                        _log(string.Format("source file {0} is missing", sourcePath));
                                        return false;
                                    }
                                    source = File.ReadAllBytes(sourcePath);
                                }
                                if (offset < 0 || length < 0 || offset + length > source.Length)
                                {
                                    _log(string.Format("COPY {0},{1} lies outside {2}", offset, length, sourcePath));
                                    return false;
                                }
                                dest.Write(source, (int)offset, (int)length);
                            }
                            else if (op == 1)
                            {
                                int length = delta.ReadInt32();
                                byte[] literal = delta.ReadBytes(length);
                                if (literal.Length != length)
                                {
                                    throw new EndOfStreamException();
                                }
                                dest.Write(literal, 0, length);
                            }
                            else
                            {
                                _log(string.Format("unknown instruction {0} for {1}", op, relPath));
                                return false;
                            }
                        }
                        built.Add(new KeyValuePair<string, byte[]>(relPath, dest.ToArray()));
                    }
                    foreach (var file in built)
                    {
                        string destPath = Path.Combine(_destDir, file.Key);
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                        File.WriteAllBytes(destPath, file.Value);
                    }
                    _progress(string.Empty, totalLen, totalLen);
                }
                return true;
            }
            catch (Exception e)
            {
                _log(string.Format("delta {0} can't be applied: {1}", _deltaFile, e.Message));
                return false;
            }
        }
    }
}
