/*
 * Compares byte arrays element by element, and makes a new list holding the same elements as an
 * existing one.
 */
using System.Collections.Generic;

namespace DotNetUtilities.Helpers
{
    public class ArrayHelper
    {
        public static bool Compare(byte[] a1, byte[] a2)
        {
            int i;

            // Two null arrays also compare unequal, because either null returns false.
            if ((a1 == null) || (a2 == null))
            {
                return false;
            }

            if (a1.Length != a2.Length)
            {
                return false;
            }

            for (i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the list is new: reference-type elements are shared with the source. A null list
        /// gives null.
        /// </summary>
        public static List<T> Clone<T>(List<T> array)
        {
            if (array == null)
            {
                return null;
            }

            List<T> destArray = new List<T>();

            for (int i = 0; i < array.Count; i++)
            {
                destArray.Add(array[i]);
            }

            return destArray;
        }
    }
}
