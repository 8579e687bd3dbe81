/*
 * Holds two strings, with value equality over both of them plus the runtime type reported by
 * ComparedType. Clone uses the protected copy constructor to copy both fields into a new instance.
 * ToString builds a brace-wrapped text from AppendFields, which subclasses may extend.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Selnemex.Bradelix.Serialization {
    [Serializable]
    internal class Binary : IEquatable<Binary> {
        private string data;
        private string nonce;

        protected Binary(Binary binary) {
            data = binary.data;
            nonce = binary.nonce;
        }

        public Binary() { }

        /// <summary>
        /// Part of equality and hashing; a subclass that overrides it never compares equal to a
        /// plain Binary holding the same strings.
        /// </summary>
        protected virtual Type ComparedType {
            get { return typeof(Binary); }
        }

        public string GetFirstValue() {
            return data;
        }
        public void SetFirstValue(string data) {
            this.data = data;
        }

        public string GetSecondValue() {
            return nonce;
        }
        public void SetSecondValue(string nonce) {
            this.nonce = nonce;
        }

        public override string ToString() {
            StringBuilder builder = new("{");

            builder.Append("\"data\"");
            if (AppendFields(builder)) {
                builder.Append(' ');
            }

            builder.Append('}');

            return builder.ToString();
        }
        protected virtual bool AppendFields(StringBuilder builder) {
            // Throws InsufficientExecutionStackException when too little stack is left, which
            // stops deep recursion through overrides.
            RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append("\"data\": ");
            builder.Append(GetFirstValue());

            builder.Append(", ");

            builder.Append("\"nonce\": ");
            builder.Append(GetSecondValue());

            return true;
        }

        public static bool operator !=(Binary left, Binary right) => !(left == right);
        /// <summary>
        /// Reference equality first covers the case where both sides are null; otherwise a null
        /// left side gives false.
        /// </summary>
        public static bool operator ==(Binary left, Binary right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));
        /// <summary>
        /// Hashes the same three values that Equals compares, so equal instances get equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode() {
            return ((EqualityComparer<Type>.Default.GetHashCode(ComparedType) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(data)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(nonce));
        }
        public override bool Equals(object? obj) {
            // Any object that is not a Binary becomes null here and compares unequal.
            return Equals(obj as Binary);
        }
        public virtual bool Equals(Binary? other) {
            return ReferenceEquals(this, other) || (other is not null && ComparedType == other.ComparedType && EqualityComparer<string>.Default.Equals(data, other.data) && EqualityComparer<string>.Default.Equals(nonce, other.nonce));
        }

        /// <summary>
        /// Subclasses that do not override this get a plain Binary back.
        /// </summary>
        public virtual Binary Clone() {
            return new Binary(this);
        }
    }
}
