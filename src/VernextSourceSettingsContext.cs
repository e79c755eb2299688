/*
 * Supplies source-generated camelCase JSON metadata for the update-source settings and declares
 * them to the settings system as one section named UpdateSource.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Confio;

namespace Ixvidor.Updater.Vernext;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(VernextSourceSettings))]
internal partial class VernextSourceSettingsContext : JsonSerializerContext, ISettingsContext
{
    IReadOnlyList<SettingsDeclaration> ISettingsContext.GetSettingsDeclarations()
    {
        // Runtime options that include fields are rejected, because the generated metadata was
        // built without fields.
        if (Options.IncludeFields)
        {
            throw new NotSupportedException("Runtime IncludeFields must match the JsonSourceGenerationOptions declaration.");
        }

        return
        [
            SettingsDeclaration.Create<VernextSourceSettings>(this, "UpdateSource", static type => type == typeof(VernextSourceSettings)
                ? new VernextSourceSettings()
                : null)
        ];
    }
}
