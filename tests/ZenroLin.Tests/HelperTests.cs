/*
 * Checks the OnvifPluginHelpers utilities on fixed inputs, with boxes in 0..1 coordinates and
 * times passed in rather than read from the clock.
 */
using System;
using System.Text;

using OnvifPluginHelpers;
using VMSManagedDevices;
using Xunit;

namespace ZenroLin.Tests
{
   public class HelperTests
   {
      private static DetectionRect Box(double x, double y, double size, int classId = 1, string identifier = null)
      {
         return new DetectionRect { X = x, Y = y, Width = size, Height = size, ClassId = classId, Identifier = identifier };
      }

      [Fact]
      public void ObjectIdentifierTableMatchesBoxesByClassAndOverlap()
      {
         var table = new ObjectIdentifierTable();
         var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

         Assert.Equal("1", table.GetObjectId(0, Box(0, 0, 0.5), now));
         // An IoU of exactly 0.25 keeps the identifier.
         Assert.Equal("1", table.GetObjectId(0, Box(0, 0, 0.25), now));
         // In the line above, the 0.25 box lies inside the 0.5 box, giving 0.0625 over 0.25. Here
         // only the class differs, and a new number follows.
         Assert.Equal("2", table.GetObjectId(0, Box(0, 0, 0.25, classId: 2), now));
         Assert.Equal("3", table.GetObjectId(0, Box(0.6, 0.6, 0.3), now));
         Assert.Equal("4", table.GetObjectId(0, Box(0.6, 0.6, 0.3, identifier: "car"), now));
         // This box shares no area with object 4 yet gets 4, because the identifier "car" decides
         // the match.
         Assert.Equal("4", table.GetObjectId(0, Box(0, 0, 0.1, identifier: "car"), now));
         // The same class at the same place from another source is another object.
         Assert.Equal("5", table.GetObjectId(1, Box(0, 0, 0.5), now));
         Assert.Equal("1", table.GetObjectId(0, Box(0, 0, 0.5), now));
         Assert.Null(table.GetObjectId(0, null, now));
      }

      [Fact]
      public void ObjectIdentifierTableCleanupRemovesOnlyExpiredItems()
      {
         var table = new ObjectIdentifierTable();
         var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
         table.GetObjectId(0, Box(0, 0, 0.2), now);
         table.GetObjectId(0, Box(0.5, 0.5, 0.2), now);
         table.GetObjectId(0, Box(0.5, 0.5, 0.2), now.AddSeconds(1));

         // With a 1000 ms limit at now + 1.5 s, object 1, last seen 1.5 s before, is removed.
         // Object 2, seen again at now + 1 s, stays.
         Assert.Equal(1, table.Cleanup(1000, now.AddMilliseconds(1500)));
         Assert.Equal("2", table.GetObjectId(0, Box(0.5, 0.5, 0.2), now.AddSeconds(2)));
         // Object 1's old place now gets 3, because numbers are not reused.
         Assert.Equal("3", table.GetObjectId(0, Box(0, 0, 0.2), now.AddSeconds(2)));
      }

      [Fact]
      public void MotionHelperSetsBitsFirstBitHighestAndDrawsRows()
      {
         var motionInfo = new MotionInfo { Width = 4, Height = 2, MotionData = new byte[1] };

         Assert.True(MotionHelper.UpdateMotionData(motionInfo, 0, true));
         Assert.True(MotionHelper.UpdateMotionData(motionInfo, 5, true));
         // Cell 0 is the highest bit, 0x80, and cell 5 is 0x04, giving 0x84. Index 8 below is past
         // the 8 cells, so it gives false.
         Assert.Equal(0x84, motionInfo.MotionData[0]);
         Assert.True(MotionHelper.UpdateMotionData(motionInfo, 0, false));
         Assert.False(MotionHelper.UpdateMotionData(motionInfo, 8, true));
         Assert.Equal("----\n-0--", MotionHelper.GetMotionDataDump(motionInfo));
      }

      [Fact]
      public void DumpHelperWritesOffsetsHexAsciiAndCut()
      {
         byte[] data = Encoding.ASCII.GetBytes("A\u0001CDEFG");

         // Each row holds four bytes after an 8-digit offset, with 0x01 printed as '.'. The short
         // row is padded so its text lines up, and "..." appears because only 6 of the 7 bytes are
         // shown.
         Assert.Equal("+00000000: 41 01 43 44  A.CD\n+00000004: 45 46        EF\n...", DumpHelper.GetDump(data, 6, 4, true));
         Assert.Equal("41 01 43\n...", DumpHelper.GetDump(data, 3, 16, false, false));
      }

      [Fact]
      public void DetectionRectNormalizeClampsAndIsEmptyNeedsArea()
      {
         var rect = new DetectionRect { X = -0.5, Y = 0.5, Width = 1.5, Height = 0.2 };

         rect.Normalize();

         // The box ran from -0.5 to 1.0 across, and kept within 0..1 it becomes 0 to 1.0.
         Assert.Equal(new[] { 0.0, 0.5, 1.0, 0.2 }, new[] { rect.X, rect.Y, rect.Width, rect.Height });
         Assert.False(rect.IsEmpty());
         Assert.True(new DetectionRect { Width = 0.5 }.IsEmpty());
      }
   }
}
