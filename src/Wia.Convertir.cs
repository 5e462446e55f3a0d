/*
 * Adds a conversion filter to the image process, sets its target format, then applies it to the
 * image.
 */
using System;

namespace EtabliOutils
{
    static partial class Wia
    {
        internal static dynamic Convertir(dynamic traitement, dynamic image, string format, bool jpeg)
        {
            traitement.Filters.Add(traitement.FilterInfos["Convert"].FilterID);
            // WIA filter lists are one-based, so index 1 is the added filter only if the process
            // started empty.
            traitement.Filters[1].Properties["FormatID"].Value = format;
            if (jpeg)
                traitement.Filters[1].Properties["Quality"].Value = 90;
            return traitement.Apply(image);
        }
    }
}
