/*
 * Checks UserInfo password hashing and the access rules that roles grant: which entities, which
 * telemetry parameters and which packet kinds a user may see.
 */
using System;
using System.Linq;
using GALNONIX.TMPropagator;
using GALNONIX.TMPropagator.Authorisation;
using GALNONIX.TMPropagator.FixedTmPackets;
using GALNONIX.TMPropagator.OnBoardEvents;
using GALNONIX.TMPropagator.TcHistory;
using GALNONIX.TMPropagator.VariablePackets;
using Xunit;
using static Satmon.Tests.LibraryHelpers;

namespace Satmon.Tests
{
    public class UserAndRoleTests
    {
        /// <summary>
        /// Builds a role from its name, its entities and one access entry per listed telemetry
        /// parameter.
        /// </summary>
        static Role MakeRole(string name, string[] entities, params (string param, TmAccess access)[] tm)
        {
            var role = new Role { Name = name };
            role.Entities.AddRange(entities);
            foreach (var (param, access) in tm) { role.TmAccessByParam[param] = access; }
            return role;
        }

        [Fact]
        public void PasswordHash_IsBase64Sha256_AndValidatesTheRawHash()
        {
            // SHA-256 of "abc" (FIPS 180-2 test vector).
            const string abcHash = "ungWv48Bz+pBQUDeXa4iI7ADYaOWF3qctBD/YfIAFa0=";
            Assert.Equal(abcHash, UserInfo.ComputePasswordHash("abc"));

            var user = new UserInfo { PasswordHash = abcHash };
            // Validation takes the raw hash bytes and compares them with the stored Base64 hash.
            Assert.True(user.ValidatePasswordHash(Convert.FromBase64String(abcHash)));
            Assert.False(user.ValidatePasswordHash(Convert.FromBase64String(UserInfo.ComputePasswordHash("abd"))));
            Assert.False(user.ValidatePasswordHash(null));
            // A user with no stored hash accepts a null hash.
            Assert.True(new UserInfo().ValidatePasswordHash(null));
        }

        [Fact]
        public void RoleChecks_EntityParameterAndPacketAccess()
        {
            var user = new UserInfo();
            user.AddRole(MakeRole("viewer", new[] { "SAT1" }, ("SECRET", TmAccess.Hidden), ("LOCKED", TmAccess.Disable)));
            user.AddRole(MakeRole("ops", new[] { "SAT2" }));

            // Entity names match regardless of case.
            Assert.True(user.IsEntityAllowed("sat1"));
            Assert.False(user.IsEntityAllowed("SAT3"));
            // On SAT1, Hidden refuses the parameter, Disable still authorises it, and an unlisted
            // parameter is authorised.
            Assert.False(user.IsTmParamAuthorised("SAT1", "SECRET"));
            Assert.True(user.IsTmParamAuthorised("SAT1", "LOCKED"));
            Assert.True(user.IsTmParamAuthorised("SAT1", "VOLTAGE"));
            // SAT2's role lists no parameters, so even SECRET is authorised there.
            Assert.True(user.IsTmParamAuthorised("SAT2", "SECRET"));
            Assert.False(user.IsTmParamAuthorised("SAT3", "VOLTAGE"));
            Assert.Equal(new[] { "ops" }, user.GetRolesForEntity("Sat2").Select(r => r.Name));

            // Roles[0] is the viewer role, added first.
            var role = user.Roles[0];
            role.PacketAccess[EntityType.IE] = AccessType.Full;
            role.PacketAccess[EntityType.TC] = AccessType.SpectrumOnly;
            role.PacketAccess[EntityType.VariablePacket] = AccessType.Full;
            // Each packet maps to its kind's access: events Full, telecommands SpectrumOnly, the
            // fixed packet None (not set), the variable packet Full, and a plain Packet None.
            Assert.Equal("Full SpectrumOnly None Full None", string.Join(" ",
                new Packet[] { new OnBoardEvent(), new Telecommand(), FixedPacket(""), VariablePacket(""), new Packet() }.Select(role.GetPacketAccess)));
        }
    }
}
