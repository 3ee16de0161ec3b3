/*
 * Stores one prompt state per Rhino document as a JSON string in the active document's string
 * table, and builds a single compiled prompt from that state. Every read goes through LoadState,
 * which parses the stored JSON and fills in the default global prompt, normalized presets and the
 * six built-in tiles before returning. Every write loads the whole state, changes one part and
 * writes the whole object back, so each save keeps the other fields. CompilePrompt joins the
 * global prompt, preset sentences, extra prompt, included tiles and fixed rules into headed
 * blocks, stores the result as CompiledPrompt and returns it. Without an active document, loads
 * return defaults and saves are dropped.
 */
using System.Text;
using System.Text.Json;
using Rhino;
using MelneTo.Models;

namespace MelneTo.Services;

public static class DocumentPromptStore
{
    /// <summary>
    /// Section and Entry together key the one string-table value that holds the whole serialized
    /// state. Changing either makes existing documents read as empty, so they fall back to
    /// defaults.
    /// </summary>
    private const string Section = "MelneTo";
    private const string Entry = "I2I.PromptState";

    /// <summary>
    /// Templates that EnsureDefaults merges into every loaded state, and that CreateDefaultTile
    /// copies for a requested key. The case-insensitive comparer lets "Depth" and "depth" find the
    /// same template. "output" is the only template excluded from compilation by default. Templates
    /// are always cloned before use, so edits to a loaded state never change these shared
    /// instances.
    /// </summary>
    private static readonly Dictionary<string, TilePromptData> DefaultTiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["capture_style"] = new()
        {
            TileKey = "capture_style",
            Observation = "Primary perceptual image for the project. Summarize composition, camera, atmosphere, lighting, openings, and the overall architectural reading.",
            PromptDraft = "Use this image as the primary perceptual reference for the scene. Recognize volume, scale, camera, access points, openings, suggested materiality, and relation to the surroundings. Preserve the overall reading, but do not invent geometry that contradicts the technical maps.",
            IncludeInCompilation = true
        },
        ["depth"] = new()
        {
            TileKey = "depth",
            Observation = "Technical depth map of the viewport. Used to distinguish proximity, distance, setbacks, voids, and spatial hierarchy.",
            PromptDraft = "Use this image strictly as a depth control. Respect foreground, midground, and background, preserve setbacks, voids, thresholds, and distance relationships between surfaces. Interpret black as background or lack of useful geometry, not as material.",
            IncludeInCompilation = true
        },
        ["normals"] = new()
        {
            TileKey = "normals",
            Observation = "False-color surface orientation map. Helps identify which direction each plane of the model faces.",
            PromptDraft = "Use this image as a control for surface orientation and plane transitions. Preserve the direction of walls, slabs, beams, frames, overhangs, and exposed faces. Do not rotate, round, or deform important planes. Interpret black as background or lack of useful information.",
            IncludeInCompilation = true
        },
        ["semantic_layer"] = new()
        {
            TileKey = "semantic_layer",
            Observation = "Layer-based semantic map. The colors are category identifiers, not the final render palette.",
            PromptDraft = "Use this image only as a semantic category map. Interpret the colors as families of elements such as walls, slabs, structure, glass, joinery, roof, and terrain, but do NOT transfer those colors into the final render. Preserve family separation and hierarchy. Interpret black as background or lack of useful geometry.",
            IncludeInCompilation = true
        },
        ["edges"] = new()
        {
            TileKey = "edges",
            Observation = "Visible edges and primary contour map. Reinforces silhouettes, openings, and geometric junctions.",
            PromptDraft = "Use this image to reinforce contours, silhouettes, visible edges, openings, frames, and the main geometric junctions. Keep edge definition clean without inventing hidden lines or losing precision in the model contours.",
            IncludeInCompilation = true
        },
        ["output"] = new()
        {
            TileKey = "output",
            Observation = "Reserved slot for the AI result or generated variants.",
            PromptDraft = "If a previous output image exists, use it only as a continuity or iteration reference, without sacrificing fidelity to the geometry and structure defined by the other tiles.",
            IncludeInCompilation = false
        }
    };

    /// <summary>
    /// Substituted whenever the stored global prompt is null or whitespace, so clearing the global
    /// prompt brings this text back on the next load.
    /// </summary>
    private const string DefaultGlobalPrompt = "Generate a realistic and coherent architectural image from the full pack. Use Capture Style as the primary perceptual reference for composition, light, atmosphere, and overall reading. Use Depth, CalsavexNormal, Layer Color, and Edges as technical control maps to preserve geometry, depth, plane orientation, construction categories, and contours. If style and geometry conflict, always prioritize the geometry and structure defined by the technical maps. For Layer Color, interpret the colors as semantic category IDs, not as final material or paint colors. For the technical maps, interpret black as background, void, or lack of useful geometry, not as black material. The result must feel natural, specific, credible, and well built, without distorting the model composition or losing architectural clarity.";

    /// <summary>
    /// Appended as the last block of every compiled prompt, after all tiles, whatever the state
    /// holds.
    /// </summary>
    private const string SemanticLayerSafetyRules = "CRITICAL RULE FOR TILE semantic_layer (Layer Color): treat the tile colors as classification codes, NOT as the output palette. Do not paint the architecture with those colors unless there is an explicit text instruction. If there is a conflict, prioritize the color/materiality defined by Capture Style, scene presets, and style references. CRITICAL RULE FOR TECHNICAL MAPS: in Depth, CalsavexNormal, Layer Color, and Edges, black must be interpreted as void, background, or lack of useful geometry.";

    /// <summary>
    /// Never returns blank text, because EnsureDefaults replaces a blank global prompt with the
    /// default.
    /// </summary>
    public static string LoadPrompt()
    {
        return LoadState().GlobalPrompt;
    }

    public static string LoadCompiledPrompt()
    {
        // Within this class only CompilePrompt sets CompiledPrompt, so this is empty until a
        // compile has been stored in the document.
        return LoadState().CompiledPrompt ?? string.Empty;
    }

    public static string LoadExtraPrompt()
    {
        return LoadState().ExtraPrompt ?? string.Empty;
    }

    /// <summary>
    /// Read-modify-write keeps tiles, presets and other fields as stored. An empty prompt is
    /// written as empty, but the next LoadState reports the default prompt instead.
    /// </summary>
    public static void SavePrompt(string prompt)
    {
        var state = LoadState();
        state.GlobalPrompt = prompt ?? string.Empty;
        SaveState(state);
    }

    public static void SaveExtraPrompt(string prompt)
    {
        var state = LoadState();
        state.ExtraPrompt = prompt ?? string.Empty;
        SaveState(state);
    }

    /// <summary>
    /// Handles four cases: no active document, a missing or whitespace value, valid JSON, and
    /// unparsable text. Every case passes through EnsureDefaults, so the result always has a
    /// non-null Tiles list that contains each default key, plus normalized Presets.
    /// </summary>
    public static PromptDocumentState LoadState()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return EnsureDefaults(new PromptDocumentState());
        }

        // GetValue can return null when the entry is absent, so null is coalesced to empty and
        // treated like a blank value.
        var raw = doc.Strings.GetValue(Section, Entry) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return EnsureDefaults(new PromptDocumentState());
        }

        try
        {
            // Deserialize returns null for the JSON literal null, which then counts as an empty
            // state.
            var state = JsonSerializer.Deserialize<PromptDocumentState>(raw) ?? new PromptDocumentState();
            return EnsureDefaults(state);
        }
        catch
        {
            // On any parse failure the stored text itself becomes the global prompt, so a
            // plain-text value in this entry is kept rather than lost. The next save replaces it
            // with JSON.
            return EnsureDefaults(new PromptDocumentState { GlobalPrompt = raw });
        }
    }

    /// <summary>
    /// Without an active document the state is discarded with no error. A null state is serialized
    /// as an empty new state, which replaces everything stored.
    /// </summary>
    public static void SaveState(PromptDocumentState state)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        var json = JsonSerializer.Serialize(state ?? new PromptDocumentState());
        doc.Strings.SetString(Section, Entry, json);
        // Flags the document as having unsaved changes, so the new string-table value is written
        // with the next document save.
        doc.Modified = true;
    }

    /// <summary>
    /// LoadState adds every default tile, so a default key always matches a stored tile. The
    /// CreateDefaultTile fallback only runs for other keys and returns a tile that is not stored.
    /// The returned object belongs to a freshly loaded state, so changing it has no effect until it
    /// is passed to SaveTileData.
    /// </summary>
    public static TilePromptData GetTileData(string tileKey)
    {
        var state = LoadState();
        return state.Tiles.FirstOrDefault(t => string.Equals(t.TileKey, tileKey, StringComparison.OrdinalIgnoreCase))
               ?? CreateDefaultTile(tileKey);
    }

    /// <summary>
    /// Ignores null input and a blank key. A new key stores the caller's own instance at the end of
    /// the list. A match is updated field by field and keeps its stored key casing. Null text
    /// becomes empty, but for default keys the next load refills blank text from the template. For
    /// example, saving "depth" with an empty PromptDraft stores "", and the next LoadState restores
    /// the template draft.
    /// </summary>
    public static void SaveTileData(TilePromptData tileData)
    {
        if (tileData is null || string.IsNullOrWhiteSpace(tileData.TileKey))
        {
            return;
        }

        var state = LoadState();
        var existing = state.Tiles.FirstOrDefault(t => string.Equals(t.TileKey, tileData.TileKey, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            state.Tiles.Add(tileData);
        }
        else
        {
            existing.Observation = tileData.Observation ?? string.Empty;
            existing.PromptDraft = tileData.PromptDraft ?? string.Empty;
            existing.IncludeInCompilation = tileData.IncludeInCompilation;
        }

        SaveState(state);
    }

    /// <summary>
    /// EnsureDefaults has already normalized the presets. Normalize is applied again, and
    /// CreateDefault covers a null Presets or a null result.
    /// </summary>
    public static PromptPresetSettings LoadPresets()
    {
        var state = LoadState();
        return state.Presets?.Normalize() ?? PromptPresetSettings.CreateDefault();
    }

    public static void SavePresets(PromptPresetSettings presets)
    {
        var state = LoadState();
        state.Presets = (presets ?? PromptPresetSettings.CreateDefault()).Normalize();
        SaveState(state);
    }

    /// <summary>
    /// Blocks appear in this order: GLOBAL PROMPT, SCENE PRESETS, EXTRA PROMPT, one TILE block per
    /// included tile, then INTERPRETATION RULES. Each block is a header line, trimmed text and a
    /// blank line, and blocks with blank text are skipped. Compiling also saves the result into the
    /// document and marks it modified.
    /// </summary>
    public static string CompilePrompt()
    {
        var state = LoadState();
        var sb = new StringBuilder();

        // After LoadState the global prompt is never blank, so with a loaded state this block is
        // always present.
        if (!string.IsNullOrWhiteSpace(state.GlobalPrompt))
        {
            sb.AppendLine("GLOBAL PROMPT");
            sb.AppendLine(state.GlobalPrompt.Trim());
            sb.AppendLine();
        }

        // BuildPresetPrompt always returns at least five sentences, one per preset switch, so this
        // section always appears.
        var presetPrompt = BuildPresetPrompt(state.Presets?.Normalize() ?? PromptPresetSettings.CreateDefault());
        if (!string.IsNullOrWhiteSpace(presetPrompt))
        {
            sb.AppendLine("SCENE PRESETS");
            sb.AppendLine(presetPrompt);
            sb.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(state.ExtraPrompt))
        {
            sb.AppendLine("EXTRA PROMPT");
            sb.AppendLine(state.ExtraPrompt.Trim());
            sb.AppendLine();
        }

        // Tiles follow stored list order, so stored tiles come first and any defaults appended
        // during this load come after them. A tile is included only when IncludeInCompilation is
        // set and at least one text is non-blank. Default tiles always have both texts after
        // loading, so for them only the flag decides.
        foreach (var tile in state.Tiles.Where(t => t.IncludeInCompilation && (!string.IsNullOrWhiteSpace(t.PromptDraft) || !string.IsNullOrWhiteSpace(t.Observation))))
        {
            // The header uses the tile's stored key as written, not a display label.
            sb.AppendLine($"TILE {tile.TileKey}");
            if (!string.IsNullOrWhiteSpace(tile.Observation))
            {
                sb.AppendLine($"Observation: {tile.Observation.Trim()}");
            }

            if (!string.IsNullOrWhiteSpace(tile.PromptDraft))
            {
                sb.AppendLine($"Prompt: {tile.PromptDraft.Trim()}");
            }

            sb.AppendLine();
        }

        sb.AppendLine("INTERPRETATION RULES");
        sb.AppendLine(SemanticLayerSafetyRules);

        // Trim removes the line break that AppendLine adds after the rules, and any leading
        // whitespace.
        var compiled = sb.ToString().Trim();
        state.CompiledPrompt = compiled;
        SaveState(state);
        return compiled;
    }

    /// <summary>
    /// Mutates and returns the instance it is given. A missing default key is appended as a clone
    /// at the end of the list. Blank Observation or PromptDraft text on an existing default tile is
    /// refilled from its template. A stored IncludeInCompilation is left as it is, so an excluded
    /// tile stays excluded. Tiles with other keys are untouched. With duplicate keys, only the
    /// first match is repaired.
    /// </summary>
    private static PromptDocumentState EnsureDefaults(PromptDocumentState state)
    {
        var normalized = state ?? new PromptDocumentState();
        if (string.IsNullOrWhiteSpace(normalized.GlobalPrompt))
        {
            normalized.GlobalPrompt = DefaultGlobalPrompt;
        }

        normalized.Presets = (normalized.Presets ?? PromptPresetSettings.CreateDefault()).Normalize();

        normalized.Tiles ??= new List<TilePromptData>();
        foreach (var (tileKey, template) in DefaultTiles)
        {
            var existing = normalized.Tiles.FirstOrDefault(t => string.Equals(t.TileKey, tileKey, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                normalized.Tiles.Add(CloneTile(template));
                continue;
            }

            if (string.IsNullOrWhiteSpace(existing.Observation))
            {
                existing.Observation = template.Observation;
            }

            if (string.IsNullOrWhiteSpace(existing.PromptDraft))
            {
                existing.PromptDraft = template.PromptDraft;
            }
        }

        return normalized;
    }

    /// <summary>
    /// A known key returns a copy of its template. A blank or unknown key returns a tile with only
    /// TileKey set, with null becoming empty, and every other field left at the model's own
    /// default.
    /// </summary>
    private static TilePromptData CreateDefaultTile(string tileKey)
    {
        if (!string.IsNullOrWhiteSpace(tileKey) && DefaultTiles.TryGetValue(tileKey, out var template))
        {
            return CloneTile(template);
        }

        return new TilePromptData
        {
            TileKey = tileKey ?? string.Empty
        };
    }

    /// <summary>
    /// Copies each field into a new object, so later edits to the copy never reach the DefaultTiles
    /// template.
    /// </summary>
    private static TilePromptData CloneTile(TilePromptData source)
    {
        return new TilePromptData
        {
            TileKey = source.TileKey,
            Observation = source.Observation,
            PromptDraft = source.PromptDraft,
            IncludeInCompilation = source.IncludeInCompilation
        };
    }

    /// <summary>
    /// Each of the five preset fields maps to one Spanish sentence through an exact, case-sensitive
    /// switch. Any value that matches no arm, including null, takes the last arm. For example,
    /// SubjectType "building" gives the building sentence, an unmatched TimeOfDay gives daytime,
    /// Season gives summer and Climate gives clear weather.
    /// </summary>
    private static string BuildPresetPrompt(PromptPresetSettings presets)
    {
        var lines = new List<string>();

        lines.Add(presets.SubjectType switch
        {
            "object" => "El sujeto principal debe tratarse como un objeto o pieza de estudio, con enfasis en forma, materialidad y presencia.",
            "interior" => "El sujeto principal debe tratarse como un espacio interior, privilegiando atmosfera, materialidad, escala habitable y continuidad espacial.",
            "urban" => "El sujeto principal debe tratarse como una escena urbana o fragmento de ciudad, considerando escala urbana, calles, entorno y relaciones entre volumenes.",
            _ => "El sujeto principal debe tratarse como una obra arquitectonica o edificio, respetando su logica constructiva y espacial."
        });

        lines.Add(presets.EnvironmentType switch
        {
            "studio" => "Presenta el sujeto en modo estudio, aislado, limpio y controlado, con fondo neutro o composicion de catalogo, sin contexto complejo innecesario.",
            "landscape" => "Presenta el sujeto con un paisaje creible y natural como apoyo, integrando suelo, horizonte, vegetacion y atmosfera del lugar.",
            "street" => "Presenta el sujeto con contexto de calle o borde urbano, incorporando pavimento, vereda, mobiliario o elementos urbanos coherentes.",
            _ => "Presenta el sujeto con contexto real y creible, integrando entorno, suelo, vegetacion y atmosfera segun corresponda."
        });

        lines.Add(presets.TimeOfDay switch
        {
            "sunrise" => "La luz debe sentirse de amanecer, suave y baja, con una atmosfera inicial del dia.",
            "sunset" => "La luz debe sentirse de atardecer, calida y rasante, con una atmosfera propia del fin del dia.",
            "night" => "La escena debe sentirse nocturna, con iluminacion artificial o ambiental coherente y controlada.",
            _ => "La escena debe sentirse diurna, clara y natural."
        });

        lines.Add(presets.Season switch
        {
            "autumn" => "La escena debe sugerir condiciones propias de otono en luz, vegetacion, color ambiente o atmosfera.",
            "winter" => "La escena debe sugerir condiciones propias de invierno en luz, vegetacion, color ambiente o atmosfera.",
            "spring" => "La escena debe sugerir condiciones propias de primavera en luz, vegetacion, color ambiente o atmosfera.",
            _ => "La escena debe sugerir condiciones propias de verano en luz, vegetacion, color ambiente o atmosfera."
        });

        lines.Add(presets.Climate switch
        {
            "cloudy" => "El clima debe sentirse nublado, con luz mas difusa, sombras contenidas y atmosfera suave.",
            "rain" => "El clima debe sentirse lluvioso o recien lluvioso, con humedad superficial, cielo coherente y ambiente atmosferico controlado.",
            "snow" => "El clima debe sentirse frio o nevado, con huellas coherentes de nieve, escarcha o ambiente invernal cuando corresponda.",
            "fog" => "El clima debe sentirse con neblina o bruma, reduciendo contraste de fondo de forma coherente sin perder lectura del sujeto.",
            _ => "El clima debe sentirse despejado o estable, con atmosfera limpia y coherente."
        });

        // Location lines are added only when the flag is set and the document yields location
        // text. The priority sentence comes before the location detail and tells the model that
        // this data overrides the season, time and climate sentences above.
        if (presets.IncludeLocation)
        {
            var locationPrompt = BuildLocationPrompt();
            if (!string.IsNullOrWhiteSpace(locationPrompt))
            {
                lines.Add("Con 'Usar ubicacion Rhino' activo, prioriza la ubicacion geografica, la configuracion solar y la fecha/hora del documento Rhino por sobre los presets manuales de estacion, hora del dia y contexto atmosferico cuando exista conflicto.");
                lines.Add(locationPrompt);
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns empty without a document, or when there are no coordinates, no anchor name or
    /// description, and no enabled sun. Otherwise it joins up to three sentences with spaces: place
    /// label, coordinates, then sun data.
    /// </summary>
    private static string BuildLocationPrompt()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return string.Empty;
        }

        var anchor = doc.EarthAnchorPoint;
        var sun = doc.RenderSettings?.Sun;
        // Coordinates count as set when latitude or longitude is more than 0.0001 degrees from
        // zero. A site exactly at 0,0 therefore counts as unset. For example, latitude 0 with
        // longitude -0.00005 gives false.
        var hasCoordinates = Math.Abs(anchor.EarthBasepointLatitude) > 0.0001 || Math.Abs(anchor.EarthBasepointLongitude) > 0.0001;
        var hasAnchorName = !string.IsNullOrWhiteSpace(anchor.Name) || !string.IsNullOrWhiteSpace(anchor.Description);
        var hasSun = sun is not null && sun.Enabled;

        if (!hasCoordinates && !hasAnchorName && !hasSun)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        if (hasAnchorName)
        {
            // Name is preferred; Description is used only when Name is blank.
            var label = string.IsNullOrWhiteSpace(anchor.Name) ? anchor.Description : anchor.Name;
            parts.Add($"La ubicacion asignada en Rhino referencia el lugar \"{label}\".");
        }

        if (hasCoordinates)
        {
            parts.Add($"Usa estas coordenadas geograficas como referencia principal: latitud {anchor.EarthBasepointLatitude:F4} y longitud {anchor.EarthBasepointLongitude:F4}. Debes identificar la localidad, region o contexto territorial al que pertenecen y construir una escena coherente con ese lugar, incluyendo paisaje, vegetacion, densidad, pavimentos, atmosfera, cultura material y caracter urbano o natural segun corresponda.");
        }

        if (hasSun)
        {
            // hasSun guarantees that sun is non-null here. The date is read as local time and
            // printed with the format shown below.
            var dateTime = sun!.GetDateTime(DateTimeKind.Local);
            var dst = sun.DaylightSavingOn ? "daylight saving activo" : "daylight saving inactivo";
            var skylightOn = IsRhinoSunSkylightOn(sun);
            parts.Add(
                "Usa la configuracion del sistema Sun de Rhino como fuente principal para la iluminacion y la interpretacion temporal de la escena. " +
                $"Fecha y hora solar del documento: {dateTime:yyyy-MM-dd HH:mm:ss}. " +
                $"Zona horaria: UTC{sun.TimeZone:+0.##;-0.##;0}. {dst}. " +
                $"Latitud solar: {sun.Latitude:F4}. Longitud solar: {sun.Longitude:F4}. " +
                $"Norte del documento: {sun.North:F2} grados. Azimuth solar: {sun.Azimuth:F2} grados. Altitud solar: {sun.Altitude:F2} grados. " +
                $"Intensidad solar: {sun.Intensity:F2}. Skylight {(skylightOn ? "activo" : "inactivo")}. " +
                "Con estos datos debes inferir estacion, hora del dia, orientacion de sombras, temperatura de luz y atmosfera realista del lugar, y estos datos deben prevalecer sobre presets manuales si hay conflicto.");
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Reads SkylightOn by reflection on the runtime Sun type. The result is true only when that
    /// type has a bool property with this name and its value is true. A missing property, a
    /// non-bool type or any exception gives false.
    /// </summary>
    private static bool IsRhinoSunSkylightOn(Rhino.Render.Sun? sun)
    {
        try
        {
            var property = sun?.GetType().GetProperty("SkylightOn");
            return property?.PropertyType == typeof(bool) && property.GetValue(sun) is true;
        }
        catch
        {
            return false;
        }
    }
}
