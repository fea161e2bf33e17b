using System;
using System.Text;

namespace ElvoNia.AgentCleanupTool
{
    /// <summary>
    /// A Windows Installer code (product, upgrade or component code). It is read either as a GUID
    /// in braces or in the packed form that the installer uses for registry key and value names.
    /// </summary>
    internal sealed class MsiGuid : IEquatable<MsiGuid>
    {
        private readonly Guid guid;

        /// <summary>
        /// Parses a GUID in braces, e.g. {12345678-9ABC-DEF0-1234-56789ABCDEF0}, or a packed
        /// registry code of 32 hexadecimal digits.
        /// </summary>
        /// <exception cref="ArgumentException">The text is neither form.</exception>
        internal MsiGuid(string code)
        {
            string text = code?.Trim() ?? string.Empty;
            if (Guid.TryParseExact(text, "B", out this.guid))
            {
                return;
            }

            if (text.Length != 32 || !IsHex(text) || !Guid.TryParseExact(Pack(text), "N", out this.guid))
            {
                throw new ArgumentException($"'{code}' is not a valid GUID or Msi registry code.", nameof(code));
            }
        }

        internal MsiGuid(StringBuilder code)
            : this(code.ToString())
        {
        }

        /// <summary>
        /// Gets the packed registry form: the first three groups reversed, the other bytes with
        /// their two digits swapped.
        /// </summary>
        internal string ToRegistry()
        {
            return Pack(this.guid.ToString("N").ToUpperInvariant());
        }

        internal StringBuilder ToStringBuilder()
        {
            return new StringBuilder(this.ToString());
        }

        public override string ToString()
        {
            return this.guid.ToString("B").ToUpperInvariant();
        }

        public bool Equals(MsiGuid other)
        {
            return other != null && this.guid == other.guid;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as MsiGuid);
        }

        public override int GetHashCode()
        {
            return this.guid.GetHashCode();
        }

        // Packing is its own inverse, so it converts both ways between "N" form and registry form.
        private static string Pack(string hex)
        {
            var sb = new StringBuilder(32);
            sb.Append(Reverse(hex.Substring(0, 8))).Append(Reverse(hex.Substring(8, 4))).Append(Reverse(hex.Substring(12, 4)));
            for (int i = 16; i < 32; i += 2)
            {
                sb.Append(hex[i + 1]).Append(hex[i]);
            }

            return sb.ToString();
        }

        private static string Reverse(string text)
        {
            char[] chars = text.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        private static bool IsHex(string text)
        {
            foreach (char c in text)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
