// Stand-in for the maker's PFS library, which can't be had here: a small reader of PFS parameter files
// with only the calls that the provider makes. Handles lead back to the parsed sections, keywords and parameters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LANNOLOR.PFS
{
	public static class PFSDllWrapper
	{
		#region Members
		/// <summary>
		/// A section, a keyword or a parameter of a loaded file
		/// </summary>
		private class Node
		{
			private string _text;
			private bool _isSection;
			private List<Node> _items;
			private IntPtr _handle;

			/// <summary>
			/// Section or keyword name, or a parameter's text
			/// </summary>
			public string Text
			{
				get { return _text; }
			}

			public bool IsSection
			{
				get { return _isSection; }
			}

			/// <summary>
			/// A section's sections and keywords, or a keyword's parameters, in file order
			/// </summary>
			public List<Node> Items
			{
				get { return _items; }
			}

			public IntPtr Handle
			{
				get { return _handle; }
			}

			public Node(string text, bool isSection)
			{
				_text = text;
				_isSection = isSection;
				_items = new List<Node>();
				_handle = new IntPtr(++_lastHandle);
				_nodes.Add(_handle, this);
			}
		}

		private static readonly Dictionary<IntPtr, Node> _nodes = new Dictionary<IntPtr, Node>();
		private static long _lastHandle;
		#endregion Members

		#region File
		/// <summary>
		/// Parses a file; its handle is that of its root section. The flag is not used by this stand-in.
		/// </summary>
		public static IntPtr pfsLoadFile(string fileName, bool flag)
		{
			lock (_nodes)
			{
				var root = new Node(fileName, true);
				var open = new Stack<Node>();
				open.Push(root);
				try
				{
					var lines = File.ReadAllLines(fileName);
					for (int lineNo = 1; lineNo <= lines.Length; lineNo++)
					{
						var parts = SplitLine(lines[lineNo - 1]);
						var text = parts[0];
						if (parts.Count == 1 && text.Length == 0)
							continue;

						if (parts.Count == 1 && text.StartsWith("[") && text.EndsWith("]"))
						{
							var section = new Node(text.Substring(1, text.Length - 2).Trim(), true);
							open.Peek().Items.Add(section);
							open.Push(section);
						}
						else if (parts.Count == 1 && text == "EndSect")
						{
							if (open.Count == 1)
								throw new FormatException(fileName + "(" + lineNo + "): EndSect with no open section");
							open.Pop();
						}
						else
						{
							int eq = text.IndexOf('=');
							int quote = text.IndexOf('\'');
							if (eq <= 0 || (quote >= 0 && quote < eq))
								throw new FormatException(fileName + "(" + lineNo + "): neither section nor keyword");

							var keyword = new Node(text.Substring(0, eq).Trim(), false);
							open.Peek().Items.Add(keyword);
							parts[0] = text.Substring(eq + 1).Trim();
							foreach (var part in parts)
							{
								bool quoted = part.Length >= 2 && part.StartsWith("'") && part.EndsWith("'");
								if (!quoted && (part.Length == 0 || part.Contains("'")))
									throw new FormatException(fileName + "(" + lineNo + "): invalid parameter");
								keyword.Items.Add(new Node(quoted ? part.Substring(1, part.Length - 2) : part, false));
							}
						}
					}
					if (open.Count > 1)
						throw new FormatException(fileName + ": section " + open.Peek().Text + " is not closed");
				}
				catch
				{
					Free(root);
					throw;
				}
				return root.Handle;
			}
		}

		/// <summary>
		/// Cuts a line at the commas outside quotes and drops a // comment; quotes are kept
		/// </summary>
		private static List<string> SplitLine(string line)
		{
			var parts = new List<string>();
			var part = new StringBuilder();
			bool quoted = false;
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if (c == '\'')
					quoted = !quoted;
				else if (!quoted && c == '/' && i + 1 < line.Length && line[i + 1] == '/')
					break;
				else if (!quoted && c == ',')
				{
					parts.Add(part.ToString().Trim());
					part.Clear();
					continue;
				}
				part.Append(c);
			}
			if (quoted)
				throw new FormatException("Unclosed quote in: " + line);
			parts.Add(part.ToString().Trim());
			return parts;
		}

		public static IntPtr pfsGetRoot(IntPtr pfs)
		{
			return Get(pfs).Handle;
		}

		public static void pfsClose(ref IntPtr pfs)
		{
			lock (_nodes)
			{
				Free(Get(pfs));
			}
			pfs = IntPtr.Zero;
		}

		private static void Free(Node node)
		{
			_nodes.Remove(node.Handle);
			foreach (var item in node.Items)
				Free(item);
		}
		#endregion File

		#region Sections, keywords and parameters
		private static Node Get(IntPtr handle)
		{
			lock (_nodes)
			{
				Node node;
				if (!_nodes.TryGetValue(handle, out node))
					throw new ArgumentException("Invalid PFS handle");
				return node;
			}
		}

		/// <summary>
		/// Handle of the num-th item, counted from 1, or IntPtr.Zero where there is none
		/// </summary>
		private static IntPtr ByNum(IEnumerable<Node> items, int num)
		{
			var node = items.ElementAtOrDefault(num - 1);
			return node == null ? IntPtr.Zero : node.Handle;
		}

		public static IntPtr pfsSectionByNum(IntPtr section, int num)
		{
			return ByNum(Get(section).Items.Where(n => n.IsSection), num);
		}

		public static int pfsGetNoSections(IntPtr section)
		{
			return Get(section).Items.Count(n => n.IsSection);
		}

		public static IntPtr pfsKeywordByNameNum(IntPtr section, string name, int num)
		{
			return ByNum(Get(section).Items.Where(n => !n.IsSection && n.Text == name), num);
		}

		public static int pfsGetNoKeywords(IntPtr section)
		{
			return Get(section).Items.Count(n => !n.IsSection);
		}

		public static int pfsGetNoParams(IntPtr keyword)
		{
			return Get(keyword).Items.Count;
		}

		public static IntPtr pfsParamByNum(IntPtr keyword, int num)
		{
			return ByNum(Get(keyword).Items, num);
		}

		public static string pfsGetString(IntPtr param)
		{
			return Get(param).Text;
		}
		#endregion Sections, keywords and parameters
	}
}
