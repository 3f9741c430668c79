/*
 * Converts a FROM model into a TO model and reports the source type.
 */
using System;
using System.Linq;

namespace OnlineBase.Converter
{
    public interface ModelConverter<FROM, TO>
    {
        TO Convert(FROM from);

        Type GetFromType();
    }
}
