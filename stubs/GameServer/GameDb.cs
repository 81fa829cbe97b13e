// Stand-in for the game's server behind ARPGNetwork: reads the game DB (json_db.txt) the way ARDBAccess2 does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace GameServerStandIn;

// One JSON object: "version", numeric keys rowID*1000+column holding values, and header rows
// (IDs that are multiples of 10000) whose values name the columns of the rows in their 10000-range.
public class GameDb
{
	readonly Dictionary<long, JsonElement> cells = new Dictionary<long, JsonElement>();
	readonly Dictionary<string, int> columns = new Dictionary<string, int>();

	public JsonElement Version { get; private set; }

	public static GameDb Parse(string json)
	{
		GameDb db = new GameDb();
		JsonElement root = JsonDocument.Parse(json).RootElement;
		foreach (JsonProperty p in root.EnumerateObject()) {
			if (p.Name == "version") { db.Version = p.Value; continue; }
			if (p.Name == "width" || p.Name == "height") continue;
			if (long.TryParse(p.Name, NumberStyles.None, CultureInfo.InvariantCulture, out long key)) {
				db.cells[key] = p.Value;
				long row = key / 1000;
				if (row % 10000 == 0) {
					string name = Text(p.Value);
					if (name != null) db.columns.TryAdd(name + "+" + row, (int)(key % 1000));
				}
			} else if (int.TryParse(Text(p.Value), out int column)) {
				db.columns.TryAdd(p.Name, column);
			}
		}
		return db;
	}

	// 0 when the row or column is missing or not a number.
	public double Number(int id, string column)
	{
		if (!Find(id, column, out JsonElement v)) return 0;
		if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
		return double.TryParse(Text(v), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
	}

	// null when missing.
	public string Text(int id, string column)
	{
		return Find(id, column, out JsonElement v) ? Text(v) : null;
	}

	// A ';'-separated list of integers ("30001;30002"); empty when missing.
	public List<int> Ints(int id, string column)
	{
		List<int> list = new List<int>();
		foreach (string part in (Text(id, column) ?? "").Split(';'))
			if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) list.Add(n);
		return list;
	}

	bool Find(int id, string column, out JsonElement value)
	{
		value = default;
		return columns.TryGetValue(column + "+" + (id / 10000 * 10000), out int c) && cells.TryGetValue((long)id * 1000 + c, out value);
	}

	static string Text(JsonElement v)
	{
		switch (v.ValueKind) {
			case JsonValueKind.String: return v.GetString();
			case JsonValueKind.Number: return v.GetRawText();
			default: return null;
		}
	}
}
