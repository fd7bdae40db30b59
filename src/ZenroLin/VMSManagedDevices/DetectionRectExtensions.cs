/*
 * Clamps a detection rectangle's position and size into the range 0 to 1 and tests it for zero
 * area, as extension methods on DetectionRect.
 */
using VMSManagedDevices;

namespace OnvifPluginHelpers
{
   internal static class DetectionRectExtensions
   {
      /// <summary>
      /// Each field is clamped on its own, so X=0.8 with Width=0.5 is left unchanged and the box
      /// can still reach past 1.0.
      /// </summary>
      public static void Normalize(this DetectionRect detectionRect)
      {
         detectionRect.X = Clamp(detectionRect.X, 0, 1.0);
         detectionRect.Y = Clamp(detectionRect.Y, 0, 1.0);
         detectionRect.Width = Clamp(detectionRect.Width, 0, 1.0);
         detectionRect.Height = Clamp(detectionRect.Height, 0, 1.0);
      }

      public static bool IsEmpty(this DetectionRect detectionRect)
      {
         // Zero or negative width or height counts as empty.
         return (0.0 >= detectionRect.Width) || (0.0 >= detectionRect.Height);
      }

      internal static double Clamp(double value, double min, double max)
      {
         if (value < min)
         {
            return min;
         }

         if (value > max)
         {
            return max;
         }

         return value;
      }
   }
}
