using System;
using System.Security.Cryptography;
using System.Text;

namespace _1TouchUtil
{
    public static class Util
    {
        /// <summary>
        /// The same id on every call on one machine: a hash of the machine's name.
        /// </summary>
        public static Guid GetMachineGuid()
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)));
            }
        }
    }
}
