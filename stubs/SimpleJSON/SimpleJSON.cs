// Stand-in for the SimpleJSON library, an old version that no registry serves: the JSON tree,
// parser and writer that the framework calls. Numbers keep their exact text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SimpleJSON
{
	public abstract class JSONNode
	{
		public virtual JSONNode this[string key] { get { return null; } set { } }

		public virtual JSONNode this[int index] { get { return null; } set { } }

		public virtual string Value { get { return string.Empty; } set { } }

		public virtual int Count { get { return 0; } }

		public virtual IEnumerable<JSONNode> Childs { get { yield break; } }

		public int AsInt
		{
			get
			{
				int value;
				return int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
			}
		}

		public ulong AsUlong
		{
			get
			{
				ulong value;
				return ulong.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
			}
		}

		public JSONClass AsObject { get { return this as JSONClass; } }

		public abstract void ToString(ref StringBuilder sb);

		public override string ToString()
		{
			var sb = new StringBuilder();
			ToString(ref sb);
			return sb.ToString();
		}

		public void SaveToStream(Stream stream)
		{
			var bytes = Encoding.UTF8.GetBytes(ToString());
			stream.Write(bytes, 0, bytes.Length);
		}

		public static JSONNode LoadFromStream(Stream stream)
		{
			using (var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true))
			{
				return JSON.Parse(reader.ReadToEnd());
			}
		}

		public static implicit operator JSONNode(string s)
		{
			return new JSONData(s);
		}

		public static implicit operator string(JSONNode node)
		{
			return node == null ? null : node.Value;
		}

		internal static void Quote(string s, StringBuilder sb)
		{
			sb.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
				case '"': sb.Append("\\\""); break;
				case '\\': sb.Append("\\\\"); break;
				case '\n': sb.Append("\\n"); break;
				case '\r': sb.Append("\\r"); break;
				case '\t': sb.Append("\\t"); break;
				default:
					if (c < ' ')
						sb.Append("\\u").Append(((int)c).ToString("x4"));
					else
						sb.Append(c);
					break;
				}
			}
			sb.Append('"');
		}
	}

	public class JSONClass : JSONNode, IEnumerable<KeyValuePair<string, JSONNode>>
	{
		List<KeyValuePair<string, JSONNode>> items = new List<KeyValuePair<string, JSONNode>>();

		public override JSONNode this[string key]
		{
			get
			{
				int i = IndexOf(key);
				return i >= 0 ? items[i].Value : null;
			}
			set
			{
				int i = IndexOf(key);
				if (i >= 0)
					items[i] = new KeyValuePair<string, JSONNode>(key, value);
				else
					items.Add(new KeyValuePair<string, JSONNode>(key, value));
			}
		}

		public override JSONNode this[int index]
		{
			get { return index >= 0 && index < items.Count ? items[index].Value : null; }
		}

		public override int Count { get { return items.Count; } }

		public override IEnumerable<JSONNode> Childs
		{
			get
			{
				foreach (var item in items)
					yield return item.Value;
			}
		}

		public void Add(string key, JSONNode node)
		{
			this[key] = node;
		}

		int IndexOf(string key)
		{
			return items.FindIndex(item => item.Key == key);
		}

		public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public override void ToString(ref StringBuilder sb)
		{
			sb.Append('{');
			for (int i = 0; i < items.Count; i++)
			{
				if (i > 0)
					sb.Append(',');
				Quote(items[i].Key, sb);
				sb.Append(':');
				items[i].Value.ToString(ref sb);
			}
			sb.Append('}');
		}
	}

	public class JSONArray : JSONNode, IEnumerable<JSONNode>
	{
		List<JSONNode> items = new List<JSONNode>();

		public override JSONNode this[int index]
		{
			get { return index >= 0 && index < items.Count ? items[index] : null; }
			// Unlike SimpleJSON, which adds the node when the index is out of range, this setter
			// throws there.
			set { items[index] = value; }
		}

		public override int Count { get { return items.Count; } }

		public override IEnumerable<JSONNode> Childs { get { return items; } }

		public void Add(JSONNode node)
		{
			items.Add(node);
		}

		public IEnumerator<JSONNode> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public override void ToString(ref StringBuilder sb)
		{
			sb.Append('[');
			for (int i = 0; i < items.Count; i++)
			{
				if (i > 0)
					sb.Append(',');
				items[i].ToString(ref sb);
			}
			sb.Append(']');
		}
	}

	public class JSONData : JSONNode
	{
		string data;
		// Numbers, booleans and null are written without quotes.
		bool literal;

		public JSONData(string value)
		{
			data = value;
		}

		public JSONData(int value) : this(value.ToString(CultureInfo.InvariantCulture), true)
		{
		}

		public JSONData(long value) : this(value.ToString(CultureInfo.InvariantCulture), true)
		{
		}

		public JSONData(ulong value) : this(value.ToString(CultureInfo.InvariantCulture), true)
		{
		}

		public JSONData(float value) : this(value.ToString("R", CultureInfo.InvariantCulture), true)
		{
		}

		public JSONData(bool value) : this(value ? "true" : "false", true)
		{
		}

		internal JSONData(string text, bool literal)
		{
			data = text;
			this.literal = literal;
		}

		public override string Value { get { return data; } set { data = value; literal = false; } }

		public override void ToString(ref StringBuilder sb)
		{
			if (literal)
				sb.Append(data);
			else
				Quote(data ?? string.Empty, sb);
		}
	}

	public static class JSON
	{
		public static JSONNode Parse(string text)
		{
			int pos = 0;
			var node = ParseValue(text, ref pos);
			SkipSpace(text, ref pos);
			if (pos != text.Length)
				throw new FormatException("JSON: text after the value at " + pos);
			return node;
		}

		static void SkipSpace(string text, ref int pos)
		{
			while (pos < text.Length && char.IsWhiteSpace(text[pos]))
				pos++;
		}

		static void Expect(string text, ref int pos, char c)
		{
			SkipSpace(text, ref pos);
			if (pos >= text.Length || text[pos] != c)
				throw new FormatException("JSON: '" + c + "' expected at " + pos);
			pos++;
		}

		static JSONNode ParseValue(string text, ref int pos)
		{
			SkipSpace(text, ref pos);
			if (pos >= text.Length)
				throw new FormatException("JSON: value expected at " + pos);
			char c = text[pos];
			if (c == '{')
			{
				var obj = new JSONClass();
				pos++;
				SkipSpace(text, ref pos);
				if (pos < text.Length && text[pos] == '}')
				{
					pos++;
					return obj;
				}
				do
				{
					SkipSpace(text, ref pos);
					string key = ParseString(text, ref pos);
					Expect(text, ref pos, ':');
					obj.Add(key, ParseValue(text, ref pos));
					SkipSpace(text, ref pos);
				} while (pos < text.Length && text[pos++] == ',');
				if (text[pos - 1] != '}')
					throw new FormatException("JSON: '}' expected at " + pos);
				return obj;
			}
			if (c == '[')
			{
				var array = new JSONArray();
				pos++;
				SkipSpace(text, ref pos);
				if (pos < text.Length && text[pos] == ']')
				{
					pos++;
					return array;
				}
				do
				{
					array.Add(ParseValue(text, ref pos));
					SkipSpace(text, ref pos);
				} while (pos < text.Length && text[pos++] == ',');
				if (text[pos - 1] != ']')
					throw new FormatException("JSON: ']' expected at " + pos);
				return array;
			}
			if (c == '"')
				return new JSONData(ParseString(text, ref pos));
			int start = pos;
			while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '-' || text[pos] == '+' || text[pos] == '.'))
				pos++;
			string literal = text.Substring(start, pos - start);
			double number;
			if (literal == "true" || literal == "false" || literal == "null" ||
				double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				return new JSONData(literal, true);
			throw new FormatException("JSON: bad value at " + start);
		}

		static string ParseString(string text, ref int pos)
		{
			Expect(text, ref pos, '"');
			var sb = new StringBuilder();
			while (pos < text.Length && text[pos] != '"')
			{
				char c = text[pos++];
				if (c == '\\' && pos < text.Length)
				{
					c = text[pos++];
					switch (c)
					{
					case 'n': c = '\n'; break;
					case 'r': c = '\r'; break;
					case 't': c = '\t'; break;
					case 'b': c = '\b'; break;
					case 'f': c = '\f'; break;
					case 'u':
						c = (char)int.Parse(text.Substring(pos, 4), NumberStyles.HexNumber);
						pos += 4;
						break;
					}
				}
				sb.Append(c);
			}
			Expect(text, ref pos, '"');
			return sb.ToString();
		}
	}
}
