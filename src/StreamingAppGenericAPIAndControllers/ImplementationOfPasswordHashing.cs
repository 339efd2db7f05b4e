/*
 * Connects ASP.NET Core Identity's PasswordHasher to the hashing and verification delegates on
 * TurnKeyEcoSpaceWrapper. The static constructor assigns both delegates. Each one builds a
 * SysUserAdaptor from the object's UserName and Email properties before calling the hasher.
 */
using Microsoft.AspNetCore.Http;
using StreamingAppGenericAPIAndControllers;
using Newtonsoft.Json;
using MDriven.ASPNETIdentity.core;
using log4net;
using Microsoft.AspNetCore.Identity;
using TurnKeyEcoSpaceWithModelFromServer;
using Eco.ObjectRepresentation;
using System.Net.Http;

namespace StreamingAppGenericAPIAndControllers
{
    public static class ImplementationOfPasswordHashing
    {
        /// <summary>
        /// Runs once, on the first access to this class, so both delegates are set before either
        /// can be used.
        /// </summary>
        static ImplementationOfPasswordHashing()
        {
            TurnKeyEcoSpaceWrapper.ImplementationOfPasswordHashing_HashPassword = (io, pwd) =>
            {
                var hasher = new PasswordHasher<SysUserAdaptor>();
                SysUserAdaptor su = new SysUserAdaptor()
                {
                    UserName = (string)io.Properties["UserName"].AsObject,
                    Email = (string)io.Properties["Email"].AsObject,
                };
                return hasher.HashPassword(su, pwd);
            };

            TurnKeyEcoSpaceWrapper.ImplementationOfPasswordHashing_VerifyHashedPassword = (io, hash, pwd) =>
            {
                var hasher = new PasswordHasher<SysUserAdaptor>();
                SysUserAdaptor su = new SysUserAdaptor()
                {
                    UserName = (string)io.Properties["UserName"].AsObject,
                    Email = (string)io.Properties["Email"].AsObject,
                };
                var res = hasher.VerifyHashedPassword(su, hash, pwd);
                // Casts the PasswordVerificationResult enum to its number: Failed is 0, Success is
                // 1 and SuccessRehashNeeded is 2.
                return (int)res;
            };
        }

        /// <summary>
        /// Calling this empty method forces the static constructor to run.
        /// </summary>
        public static void Init()
        {
            // no need to do anything Except making sure the function is run before login process has started
        }
    }
}
