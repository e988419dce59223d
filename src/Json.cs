/*
 * Wraps the object graph from JavaScriptSerializer, where objects arrive as string-keyed
 * dictionaries and arrays as lists, so callers can walk it without null checks. Missing keys, bad
 * indexes and wrong types yield Null or a caller default, and scalars convert with the invariant
 * culture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace MakerFriends
{
	// Minimal JSON reader built on JavaScriptSerializer giving dynamic-style access and invariant-culture conversions.
	sealed class Json
	{
		public readonly object V;
		public Json(object v) { V = v; }

		public static Json Parse(string text) { return new Json(new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }.DeserializeObject(text)); }
		public static string Write(object o) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(o); }

		/// <summary>
		/// Shared result for any missing key or index, so chains like j["a"][0]["b"] never throw.
		/// </summary>
		public static readonly Json Null = new Json(null);
		public Json this[string k]
		{
			get { var d = V as IDictionary<string, object>; object v; return d != null && d.TryGetValue(k, out v) ? new Json(v) : Null; }
		}
		public Json this[int i]
		{
			get { var a = AsList(); return a != null && i >= 0 && i < a.Count ? new Json(a[i]) : Null; }
		}
		IList AsList() { return V as IList; }

		public bool IsNull { get { return V == null; } }
		public bool IsObject { get { return V is IDictionary<string, object>; } }
		public bool IsArray { get { return V is IList && !(V is string); } }
		public bool IsString { get { return V is string; } }
		public bool IsNumber { get { return V is int || V is long || V is decimal || V is double || V is float; } }
		public bool Has(string k) { var d = V as IDictionary<string, object>; return d != null && d.ContainsKey(k); }
		public int Count { get { var a = AsList(); return a == null ? 0 : a.Count; } }

		public IEnumerable<Json> Items
		{
			get { var a = AsList(); if (a == null) yield break; foreach (var o in a) yield return new Json(o); }
		}
		public IEnumerable<KeyValuePair<string, Json>> Props
		{
			get { var d = V as IDictionary<string, object>; if (d == null) yield break; foreach (var kv in d) yield return new KeyValuePair<string, Json>(kv.Key, new Json(kv.Value)); }
		}

		public double Num(double def = 0)
		{
			double d;
			if (V is int) return (int)V;
			if (V is long) return (long)V;
			if (V is decimal) return (double)(decimal)V;
			if (V is double) return (double)V;
			if (V is float) return (float)V;
			// Strings parse with the invariant culture, so "1.5" reads as 1.5 on any locale;
			// booleans map to 1 or 0, and anything else returns def.
			if (V is string && double.TryParse((string)V, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
			if (V is bool) return (bool)V ? 1 : 0;
			return def;
		}
		/// <summary>
		/// Non-string values are formatted invariantly, e.g. 2.5 becomes "2.5" and true becomes
		/// "True"; only null falls back to def.
		/// </summary>
		public string Str(string def = null) { return V is string ? (string)V : (V == null ? def : Convert.ToString(V, CultureInfo.InvariantCulture)); }
		/// <summary>
		/// Numbers count as true when nonzero; strings, even "true", return def.
		/// </summary>
		public bool Bool(bool def = false) { return V is bool ? (bool)V : IsNumber ? Num() != 0 : def; }

		// scalar or [min, max] pair -> (min, max)
		public (double, double) Range(double defMin, double defMax)
		{
			if (IsNumber) { double n = Num(); return (n, n); }
			// Each end falls back separately, e.g. [2, "x"] with defaults (0, 10) gives (2, 10).
			// Extra elements are ignored, and a one-element array yields the defaults.
			if (IsArray && Count >= 2) return (this[0].Num(defMin), this[1].Num(defMax));
			return (defMin, defMax);
		}
		public List<string> Strings()
		{
			if (IsString) return new List<string> { Str() };
			// Non-string array items are skipped rather than converted.
			if (IsArray) return Items.Where(i => i.IsString).Select(i => i.Str()).ToList();
			return new List<string>();
		}
	}
}
