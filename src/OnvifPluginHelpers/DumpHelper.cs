using System;
using System.Text;


namespace OnvifPluginHelpers
{
   /// <summary>
   /// Formats bytes as rows of hex, optionally prefixed by the row offset and followed by the
   /// printable characters.
   /// </summary>
   internal static class DumpHelper
   {
      /// <summary>
      /// Returns an empty string when width is not positive or data is null or empty. Only the
      /// first size bytes are dumped; longer data ends with a "..." line.
      /// </summary>
      public static string GetDump(byte[] data, int size, int width = 16, bool showData = false, bool showOffset = true)
      {
         StringBuilder dump = new StringBuilder();
         if ((0 < width) && (null != data) && (0 != data.Length))
         {
            int dataSize = Math.Min(size, data.Length);

            UInt32 column = 0;

            UInt32 offsetColumn = 0;
            if (showOffset)
            {
               // "+" plus eight hex digits of the offset.
               offsetColumn += 9;
            }

            if (showOffset)
            {
               // One more column for the ':' after the offset.
               offsetColumn += 1;
            }

            // Each byte takes three columns: two hex digits and a separator. Example: width 16
            // with offsets gives 10 + 48 + 1 = 59.
            long asciiArtColumn = offsetColumn + width * 3;

            if (8 <= width)
            {
               // Spaces between 8 octet.
               asciiArtColumn += width / 8 - 1;
            }

            StringBuilder asciiArt = new StringBuilder();

            int j = 0;
            for (int i = 0; i < dataSize; i++)
            {
               j = i % width;

               if (j == 0)
               {
                  // The finished row's text goes on the same line before the newline.
                  if (0 < dump.Length)
                  {
                     if (showData)
                     {
                        dump.Append("  ");
                        dump.Append(asciiArt.ToString());
                        asciiArt.Clear();
                     }

                     dump.Append("\n");

                     column = 0;
                  }

                  if (showOffset)
                  {
                     dump.AppendFormat("+{0:X8}", (UInt32)i);
                  }

                  column = offsetColumn;

                  if (showOffset)
                  {
                     dump.Append(':');
                     dump.Append(' ');
                     ++column;
                  }
               }
               else
               {
                  dump.Append(' ');
                  ++column;
               }

               dump.AppendFormat("{0:X2}", data[i]);
               column += 2;

               if (showData)
               {
                  // Only printable ASCII 0x20..0x7E is shown as itself; other bytes become '.'.
                  if ((0x20 <= data[i]) && (0x7e >= data[i]))
                  {
                     asciiArt.Append((char)data[i]);
                  }
                  else
                  {
                     asciiArt.Append('.');
                  }
               }

               // An extra gap follows every eighth byte of a row, except after the row's last
               // byte.
               if (7 == (j % 8))
               {
                  if (width > (1 + j))
                  {
                     dump.Append(' ');
                     if (showData)
                     {
                        asciiArt.Append("  ");
                     }
                     ++column;
                  }
               }
            }

            if (showData)
            {
               if (0 < asciiArt.Length)
               {
                  // Pads a short final row so its text lines up with full rows.
                  while (column < asciiArtColumn)
                  {
                     dump.Append(' ');
                     ++column;
                  }

                  dump.Append(' ');

                  if (showOffset)
                  {
                     dump.Append(' ');
                  }

                  dump.Append(asciiArt.ToString());
               }
            }

            if (data.Length > dataSize)
            {
               // Keeps "..." on its own line.
               if ((0 < dump.Length) && ('\n' != dump[dump.Length - 1]))
               {
                  dump.Append("\n");
               }
               dump.Append("...");
            }
         }

         return dump.ToString();
      }

      public static string GetDump(string data, int size, int width = 16, bool showData = false, bool showOffset = true)
      {
         // size counts UTF-8 bytes, not characters.
         byte[] d = Encoding.UTF8.GetBytes(data);
         return GetDump(d, size, width, showData, showOffset);
      }
   }
}
