/*
 * Describes users and what they may see: a user holds roles, and an entity or telemetry parameter
 * is available when at least one role grants it. Passwords are held as Base64 SHA-256 digests.
 * ComputePasswordHash produces these from plain text, and ValidatePasswordHash compares one
 * against raw digest bytes.
 */
using GALNONIX.TMPropagator.Authorisation;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GALNONIX.TMPropagator
{
    public enum EntityType { TM, TC, IE, FixedPacket, VariablePacket }

    public enum TmAccess { Hidden, Allowed, Disable }

    public class UserInfo
    {
        public List<Role> Roles { get; private set; } = new List<Role>();

        public UserInfo()
        { }

        public void AddRole(Role role)
        {
            Roles.Add(role);
        }

        public string PasswordHash { get; set; }

        public string Fullname { get; set; }

        public string Description { get; set; }

        public string Organisation { get; set; }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text and returns the 32-byte digest as Base64, the same
        /// form ValidatePasswordHash builds before comparing.
        /// </summary>
        public static string ComputePasswordHash(string passwordPlainText)
        {
            using (var sha256 = new SHA256Managed())
            {
                var rawHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(passwordPlainText));
                return Convert.ToBase64String(rawHash);
            }
        }

        public string Name { get; set; }

        /// <summary>
        /// Takes the raw digest bytes, not Base64 text, and compares case-sensitively after
        /// encoding them, so the bytes must come from the same SHA-256-over-UTF-8 computation.
        /// </summary>
        public bool ValidatePasswordHash(byte[] pwdHash)
        {
            if (pwdHash == null && PasswordHash == null)
            { return true; }
            if (pwdHash == null)
            { return false; }
            string pwdHashString = Convert.ToBase64String(pwdHash);
            return string.Compare(PasswordHash, pwdHashString, false) == 0;
        }
        public bool Enabled { get; set; }

        public const int MIN_PASSWORD_LENGTH = 12;

        public bool IsEntityAllowed(string entityName)
        {
            foreach (Role role in Roles)
            {
                if (role.IsEntityAllowed(entityName)) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Only roles that allow the entity are asked about the parameter, and both Allowed and
        /// Disable count as authorised. The parameter is denied when no role allows the entity or
        /// every such role returns Hidden.
        /// </summary>
        public bool IsTmParamAuthorised(string entityName, string paramName)
        {
            foreach (Role role in Roles)
            {
                if (role.IsEntityAllowed(entityName))
                {
                    TmAccess access = role.GetTmAccess(paramName);
                    if (access != TmAccess.Hidden)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns a new list, so changes to it do not alter Roles.
        /// </summary>
        public IList<Role> GetRolesForEntity(string entityName)
        {
            List<Role> roles = new List<Role>();
            foreach (Role role in Roles)
            {
                if (role.IsEntityAllowed(entityName)) { roles.Add(role); }
            }
            return roles;
        }
    }

    public class EntityInfo
    {
        public string name;
        public EntityType entityType;
        public bool enabled;
    }
}
