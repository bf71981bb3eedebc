/*
 * Immutable set of three flags and a token, built only inside the assembly and read through public
 * getter methods.
 */
namespace App.Licensing
{
    public sealed class SnapshotFlags
    {
        private readonly bool isPrimary;
        private readonly string token;
        private readonly bool isSecondary;
        private readonly bool isEnabled;

        /// <summary>
        /// Arguments are stored as given; a null token is kept and returned by Token().
        /// </summary>
        internal SnapshotFlags(bool isPrimary, string token, bool isSecondary, bool isEnabled)
        {
            this.isPrimary = isPrimary;
            this.token = token;
            this.isSecondary = isSecondary;
            this.isEnabled = isEnabled;
        }

        public bool IsPrimary() => this.isPrimary;
        public string Token() => this.token;
        public bool IsSecondary() => this.isSecondary;
        public bool IsEnabled() => this.isEnabled;
    }
}
