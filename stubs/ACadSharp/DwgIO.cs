// Stand-in for ACadSharp's DWG reader and writer. The file it keeps is the stand-in's own JSON
// form of the drawing: it is NOT a real DWG and no CAD program opens it.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ACadSharp.Entities;
using ACadSharp.IO.DWG;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO
{
    public sealed class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(string message) { Message = message; }

        public string Message { get; }
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public static class DwgWriter
    {
        public static void Write(string path, CadDocument doc, DwgWriterConfiguration configuration, NotificationEventHandler? notification = null)
        {
            var root = new JsonObject
            {
                ["format"] = "RvtToCAD ACadSharp stand-in drawing (JSON, not a DWG)",
                ["layers"] = new JsonArray(doc.Layers.Select(l => (JsonNode)l.Name).ToArray()),
                ["textStyles"] = new JsonArray(doc.TextStyles.Select(s => (JsonNode)s.Name).ToArray()),
                ["blocks"] = new JsonArray(doc.BlockRecords.Select(b => (JsonNode)new JsonObject
                {
                    ["name"] = b.Name,
                    ["entities"] = Entities(b.Entities, configuration),
                }).ToArray()),
                ["entities"] = Entities(doc.Entities, configuration),
            };
            File.WriteAllText(path, root.ToJsonString());
        }

        private static JsonArray Entities(System.Collections.Generic.IEnumerable<Entity> entities, DwgWriterConfiguration config) =>
            new JsonArray(entities.Select(e => (JsonNode)Entity(e, config)).ToArray());

        private static JsonObject Entity(Entity e, DwgWriterConfiguration config)
        {
            var o = new JsonObject { ["type"] = e.GetType().Name, ["layer"] = e.Layer?.Name };
            switch (e)
            {
                case Line l:
                    o["start"] = Point(l.StartPoint);
                    o["end"] = Point(l.EndPoint);
                    break;
                case ModelerGeometry m:
                    o["min"] = Point(m.Min);
                    o["max"] = Point(m.Max);
                    break;
                case AttributeDefinition d:
                    o["tag"] = d.Tag;
                    o["prompt"] = d.Prompt;
                    o["value"] = d.Value;
                    o["height"] = d.Height;
                    o["point"] = Point(d.InsertPoint);
                    o["flags"] = (int)d.Flags;
                    o["style"] = d.Style?.Name;
                    break;
                case Insert i:
                    o["block"] = i.Block.Name;
                    o["point"] = Point(i.InsertPoint);
                    o["rotation"] = i.Rotation;
                    o["normal"] = Point(i.Normal);
                    o["scale"] = new JsonArray(i.XScale, i.YScale, i.ZScale);
                    o["attributes"] = new JsonArray(i.Attributes.Select(a => (JsonNode)new JsonObject
                    {
                        ["tag"] = a.Tag,
                        ["value"] = a.Value,
                        ["layer"] = a.Layer?.Name,
                        ["point"] = Point(a.InsertPoint),
                    }).ToArray());
                    break;
            }

            if (config.WriteXData)
            {
                o["xdata"] = new JsonArray(e.ExtendedData.Select(kv => (JsonNode)new JsonObject
                {
                    ["app"] = kv.Key.Name,
                    ["records"] = new JsonArray(kv.Value.Records.Select(r => (JsonNode)new JsonObject
                    {
                        ["type"] = r.RawValue.GetType().Name,
                        ["value"] = JsonValue.Create(r.RawValue.ToString()),
                    }).ToArray()),
                }).ToArray());
            }

            return o;
        }

        private static JsonArray Point(XYZ p) => new JsonArray(p.X, p.Y, p.Z);
    }

    public static class DwgReader
    {
        public static CadDocument Read(string path, NotificationEventHandler? notification = null)
        {
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                ?? throw new InvalidDataException("Not a drawing: " + path);
            void Notify(string message) => notification?.Invoke(root, new NotificationEventArgs(message));

            var doc = new CadDocument();
            foreach (var n in root["layers"]?.AsArray() ?? new JsonArray())
                doc.Layers.GetOrAdd(n!.GetValue<string>(), s => new Layer(s));
            foreach (var n in root["textStyles"]?.AsArray() ?? new JsonArray())
                doc.TextStyles.GetOrAdd(n!.GetValue<string>(), s => new TextStyle(s));

            // Blocks are created first so inserts anywhere can refer to any of them.
            var blocks = root["blocks"]?.AsArray() ?? new JsonArray();
            foreach (var b in blocks)
                doc.BlockRecords.Add(new BlockRecord(b!["name"]!.GetValue<string>()));
            foreach (var b in blocks)
            {
                var block = doc.Block(b!["name"]!.GetValue<string>())!;
                ReadEntities(doc, b["entities"]?.AsArray(), block.Entities.Add, Notify);
            }

            ReadEntities(doc, root["entities"]?.AsArray(), doc.Entities.Add, Notify);
            return doc;
        }

        private static void ReadEntities(CadDocument doc, JsonArray? items, Action<Entity> add, Action<string> notify)
        {
            foreach (var item in items ?? new JsonArray())
            {
                var o = item!.AsObject();
                var type = o["type"]?.GetValue<string>();
                Entity? e = type switch
                {
                    nameof(Line) => new Line { StartPoint = Point(o["start"]), EndPoint = Point(o["end"]) },
                    nameof(ModelerGeometry) => new ModelerGeometry { Min = Point(o["min"]), Max = Point(o["max"]) },
                    nameof(AttributeDefinition) => new AttributeDefinition
                    {
                        Tag = o["tag"]!.GetValue<string>(),
                        Prompt = o["prompt"]?.GetValue<string>() ?? "",
                        Value = o["value"]?.GetValue<string>() ?? "",
                        Height = o["height"]?.GetValue<double>() ?? 0,
                        InsertPoint = Point(o["point"]),
                        Flags = (AttributeFlags)(o["flags"]?.GetValue<int>() ?? 0),
                        Style = o["style"] is JsonNode s ? doc.TextStyles.GetOrAdd(s.GetValue<string>(), n => new TextStyle(n)) : null,
                    },
                    nameof(Insert) => ReadInsert(doc, o, notify),
                    _ => null,
                };
                if (e is null)
                {
                    notify($"Entity of type {type} not read.");
                    continue;
                }

                if (o["layer"] is JsonNode layer)
                    e.Layer = doc.Layers.GetOrAdd(layer.GetValue<string>(), n => new Layer(n));
                foreach (var x in o["xdata"]?.AsArray() ?? new JsonArray())
                {
                    var app = doc.AppIds.GetOrAdd(x!["app"]!.GetValue<string>(), n => new AppId(n));
                    e.ExtendedData.Add(app, new ExtendedData(x["records"]!.AsArray().Select(r => new ExtendedDataRecord(
                        Raw(r!["type"]!.GetValue<string>(), r["value"]!.GetValue<string>())))));
                }

                add(e);
            }
        }

        private static Insert? ReadInsert(CadDocument doc, JsonObject o, Action<string> notify)
        {
            var block = doc.Block(o["block"]!.GetValue<string>());
            if (block is null)
                return null;
            var scale = o["scale"]?.AsArray();
            var insert = new Insert(block)
            {
                InsertPoint = Point(o["point"]),
                Rotation = o["rotation"]?.GetValue<double>() ?? 0,
                Normal = o["normal"] is JsonNode n ? Point(n) : XYZ.AxisZ,
                XScale = scale?[0]?.GetValue<double>() ?? 1,
                YScale = scale?[1]?.GetValue<double>() ?? 1,
                ZScale = scale?[2]?.GetValue<double>() ?? 1,
            };
            foreach (var a in o["attributes"]?.AsArray() ?? new JsonArray())
            {
                insert.Attributes.Add(new AttributeEntity
                {
                    Tag = a!["tag"]!.GetValue<string>(),
                    Value = a["value"]?.GetValue<string>() ?? "",
                    InsertPoint = Point(a["point"]),
                    Layer = a["layer"] is JsonNode l ? doc.Layers.GetOrAdd(l.GetValue<string>(), n => new Layer(n)) : null,
                });
            }

            return insert;
        }

        private static object Raw(string type, string value) => type switch
        {
            nameof(Int16) => short.Parse(value),
            nameof(Int32) => int.Parse(value),
            nameof(Int64) => long.Parse(value),
            nameof(UInt32) => uint.Parse(value),
            _ => value,
        };

        private static XYZ Point(JsonNode? n) =>
            n is JsonArray a ? new XYZ(a[0]!.GetValue<double>(), a[1]!.GetValue<double>(), a[2]!.GetValue<double>()) : XYZ.Zero;
    }
}

namespace ACadSharp.IO.DWG
{
    public sealed class DwgWriterConfiguration
    {
        /// <summary>False drops every entity's extended data from the written file.</summary>
        public bool WriteXData { get; set; } = true;
    }
}
