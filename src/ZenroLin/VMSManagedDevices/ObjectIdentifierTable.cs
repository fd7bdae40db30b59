/*
 * Gives detected objects stable identifiers across calls by keeping a table of recently seen
 * objects per source. A detection that carries its own identifier is keyed by source, class and
 * that identifier. One without is matched to the stored object of the same source and class that
 * overlaps it most, if the overlap clears the threshold. A match refreshes the stored entry and
 * returns its identifier. Otherwise a new entry is added with the next number. Callers call
 * Cleanup periodically to drop entries not seen recently; without it the table only grows.
 */
using System;
using System.Collections.Generic;
using VMSManagedDevices;

namespace OnvifPluginHelpers
{
   public class ObjectIdentifierTable
   {
      /// <summary>
      /// Both counters are pre-incremented, so the first object identifier issued is "1".
      /// </summary>
      protected UInt64 _objectIdentifier;
      protected UInt64 _keyIdentifier;

      protected class Item
      {
         public string Key { get; set; }
         public string Identifier { get; set; }
         public int Source { get; set; }
         public DetectionRect Object { get; set; }
         public DateTime Timestamp { get; set; }

         /// <summary>
         /// Expired once at least time milliseconds have passed since Timestamp; a Timestamp equal
         /// to or later than utcNow never expires.
         /// </summary>
         public bool IsExpired(uint time, DateTime utcNow)
         {
            if (utcNow > Timestamp)
            {
               return time <= (utcNow - Timestamp).TotalMilliseconds;
            }
            return false;
         }
      }

      protected Dictionary<string, Item> _objectTable = new Dictionary<string, Item>();
      protected double _iouThreshold = 0.25;

      public ObjectIdentifierTable()
      {
      }

      public string GetObjectId(int source, DetectionRect detectedObject, DateTime utcNow)
      {
         if (null == detectedObject)
         {
            return null;
         }

         string key = null;
         if (string.IsNullOrEmpty(detectedObject.Identifier))
         {
            key = GetKeyFromClassAndPosition(source, detectedObject, _iouThreshold);
         }
         else
         {
            key = GetKeyFromObjectId(source, detectedObject);
         }

         if (!string.IsNullOrEmpty(key))
         {
            // A key built from the detection's own identifier but absent from the table falls
            // through and is added under that same key.
            if (_objectTable.TryGetValue(key, out Item item))
            {
               item.Timestamp = utcNow;
               item.Object = detectedObject;
               return item.Identifier;
            }
         }
         else
         {
            // No stored object overlapped enough, so a fresh key is generated to keep this
            // detection separate.
            key = GetKeyUnique(source, detectedObject);
         }

         return AddNewObject(key, source, detectedObject, utcNow);
      }

      public int Cleanup(UInt32 expirationTime, DateTime utcNow)
      {
         // Keys are collected first and removed afterwards because the dictionary cannot be
         // modified while it is being enumerated.
         List<string> cleanupList = null;
         foreach (var item in _objectTable)
         {
            if (item.Value.IsExpired(expirationTime, utcNow))
            {
               if (null == cleanupList)
               {
                  cleanupList = new List<string>();
               }

               cleanupList.Add(item.Key);
            }
         }

         if (null == cleanupList)
         {
            return 0;
         }

         foreach (var key in cleanupList)
         {
            _objectTable.Remove(key);
         }

         return cleanupList.Count;
      }

      protected string GetKeyFromObjectId(int source, DetectionRect detectedObject)
      {
         if ((null != detectedObject) && !string.IsNullOrEmpty(detectedObject.Identifier))
         {
            return $"{source}.{detectedObject.ClassId}.{detectedObject.Identifier}";
         }

         return null;
      }

      protected string GetKeyUnique(int source, DetectionRect detectedObject)
      {
         string key = null;
         if (null != detectedObject)
         {
            string prefix = $"{source}.{detectedObject.ClassId}.0";
            // The counter advances on every try, so the loop ends at the first key not already in
            // the table.
            do
            {
               key = $"{prefix}#{++_keyIdentifier}";
            }
            while (_objectTable.ContainsKey(key));
         }

         return key;
      }

      protected string GetKeyFromClassAndPosition(int source, DetectionRect detectedObject, double iouThreshold)
      {
         string key = null;
         if (null != detectedObject)
         {
            double maxIou = 0.0;
            foreach (var item in _objectTable)
            {
               var tableObject = item.Value.Object;

               if (item.Value.Source != source)
               {
                  // Source mismatch - skip this.
                  continue;
               }

               if (tableObject.ClassId != detectedObject.ClassId)
               {
                  // Class mismatch - skip this.
                  continue;
               }

               double iou = IouHelper.GetBoxIou(detectedObject, tableObject);
               // Equal IoU does not skip, so among ties the later entry in enumeration order wins.
               if (maxIou > iou)
               {
                  // Not best coincidence - skip this.
                  continue;
               }

               // maxIou is raised before the threshold test, so with a threshold of 0.25 and IoUs
               // 0.2 then 0.4, the second entry's key is kept.
               maxIou = iou;

               if (iouThreshold > iou)
               {
                  // Not enough coincidence - skip this.
                  continue;
               }

               key = item.Key;
            }
         }

         return key;
      }

      protected string AddNewObject(string key, int source, DetectionRect detectedObject, DateTime timestamp)
      {
         // The caller supplies a key not yet in the table; Dictionary.Add throws on a duplicate.
         var item = new Item { Key = key };
         item.Identifier = $"{++_objectIdentifier}";
         item.Source = source;
         item.Object = detectedObject;
         item.Timestamp = timestamp;

         _objectTable.Add(item.Key, item);
         return item.Identifier;
      }
   }
}
