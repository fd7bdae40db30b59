using System.Text;
using VMSManagedDevices;

namespace OnvifPluginHelpers
{
   internal static class MotionHelper
   {
      public static bool UpdateMotionData(MotionInfo motionInfo, uint cellIndex, bool value)
      {
         const int bitCount = sizeof(byte) * 8;

         // n_th byte in motionData
         uint byteNumber = cellIndex / bitCount;

         // m_th bit within byteNumber_th byte
         byte bitNumber = (byte)((bitCount - 1) - (cellIndex & 7));

         // Bit mask for bitNumber_th bit
         byte bitMask = (byte)(1 << bitNumber);

         if (byteNumber < motionInfo.MotionData.Length)
         {
            if (value)
            {
               motionInfo.MotionData[byteNumber] |= bitMask;
            }
            else
            {
               motionInfo.MotionData[byteNumber] &= (byte)~bitMask;
            }
            return true;
         }

         return false;
      }

      public static string GetMotionDataDump(MotionInfo motionInfo)
      {
         const int bitCount = sizeof(byte) * 8;
         string motionDataDump = null;

         if (null != motionInfo)
         {
            if ((0 < motionInfo.Width) && (0 < motionInfo.Height) &&
                (null != motionInfo.MotionData) && (0 != motionInfo.MotionData.Length))
            {
               StringBuilder motionData = new StringBuilder();
               for (int i = 0; i < (motionInfo.Width * motionInfo.Height); i++)
               {
                  if (0 == (i % motionInfo.Width))
                  {
                     // There is some output and this is not a first line,
                     // so append newline character before print next line.
                     if (0 < motionData.Length)
                     {
                        motionData.Append("\n");
                     }
                  }

                  // n_th byte in motionData
                  int byteNumber = i / bitCount;

                  // m_th bit within byteNumber_th byte
                  byte bitNumber = (byte)((bitCount - 1) - (i & 7));

                  // Bit mask for bitNumber_th bit
                  byte bitMask = (byte)(1 << bitNumber);

                  if (byteNumber >= motionInfo.MotionData.Length)
                  {
                     break;
                  }

                  if (0 != (motionInfo.MotionData[byteNumber] & bitMask))
                  {
                     // Motion is in this region
                     motionData.Append('0');
                  }
                  else
                  {
                     // Motion is not in this region
                     // "-" is more readable
                     motionData.Append('-');
                  }
               }

               motionDataDump = motionData.ToString();
            }
         }

         return motionDataDump;
      }
   }
}
