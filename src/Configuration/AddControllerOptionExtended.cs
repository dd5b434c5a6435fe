/*
 * Adds a ToStr extension that returns an AddControllerOption value's member name through
 * Enum.GetName.
 */
using System;

namespace CaoProv.Amazon.AWSIoT.Configuration
{
    static class AddControllerOptionExtended
    {
        public static string ToStr(this AddControllerOption value)
        {
            return Enum.GetName(typeof(AddControllerOption), value);
        }
    }
}
