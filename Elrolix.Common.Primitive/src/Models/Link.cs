/*
 * Carries one settable URI in Href, null until assigned.
 */
using System;

namespace Elrolix.Common.Primitive.Models
{
    public class Link
    {
        public Uri Href { get; set; }
    }
}
