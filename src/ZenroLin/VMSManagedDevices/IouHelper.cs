/*
 * Computes intersection over union for two detection rectangles given as X, Y, Width and Height.
 * The overlap's width and height are clamped at zero, so disjoint boxes score 0.
 */
using System;
using VMSManagedDevices;

namespace OnvifPluginHelpers
{
   internal static class IouHelper
   {
      /// <summary>
      /// Intersection over Union метрика.
      /// </summary>
      /// <param name="left">Прямоугольник.</param>
      /// <param name="right">Прямоугольник.</param>
      /// <returns>IoU.</returns>
      public static double GetBoxIou(DetectionRect left, DetectionRect right)
      {
         double areaOfIntersection;
         double maxOfXBegin = Math.Max(left.X, right.X);
         double maxOfYBegin = Math.Max(left.Y, right.Y);
         double minOfXEnd = Math.Min(left.X + left.Width, right.X + right.Width);
         double minOfYEnd = Math.Min(left.Y + left.Height, right.Y + right.Height);
         double widthOfIntersection = Math.Max(0.0, minOfXEnd - maxOfXBegin);
         double heightOfIntersection = Math.Max(0.0, minOfYEnd - maxOfYBegin);
         double areaOfUnion;
         double areaOfLeft = left.Width * left.Height;
         double areaOfRight = right.Width * right.Height;
         areaOfIntersection = widthOfIntersection * heightOfIntersection;
         // Example: (0,0,2,2) and (1,1,2,2) overlap in a 1 by 1 square, so the union is 4 + 4 - 1
         // = 7 and IoU is about 0.143.
         areaOfUnion = areaOfLeft + areaOfRight - areaOfIntersection;
         double iou = 0.0;
         // Two zero-area boxes give a union of 0; this check then returns 0 instead of NaN.
         if (0.0 != areaOfUnion)
         {
            iou = areaOfIntersection / areaOfUnion;
         }

         return Math.Abs(iou);
      }
   }
}
