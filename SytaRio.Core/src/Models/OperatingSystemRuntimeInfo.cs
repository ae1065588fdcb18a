/*
 * Immutable record holding an operating system's name, version and build, settable only in an
 * object initializer or a with expression.
 */
using System;

namespace SytaRio.Core.Models
{
    public sealed record class OperatingSystemRuntimeInfo
    {
        /// <summary>
        /// Fields default to empty, so a property left unset reads as empty rather than null, and
        /// record equality compares all three fields.
        /// </summary>
        private readonly string _name = string.Empty;
        private readonly string _version = string.Empty;
        private readonly string _build = string.Empty;
        public string Name {
            get {
                return _name;
            }
            init {
                _name = value;
            }
        }

        public string Version {
            get {
                return _version;
            }
            init {
                _version = value;
            }
        }

        public string Build {
            get {
                return _build;
            }
            init {
                _build = value;
            }
        }
    }
}
