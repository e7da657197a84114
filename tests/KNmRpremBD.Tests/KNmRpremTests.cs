using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KNmRpremBD.Tests
{
    public class KNmRpremTests
    {
        [Fact]
        public void CallsBeforeSetAppserverFailAsCOMException()
        {
            var knm = new KNmRprem();
            object param = DBNull.Value, owner = null;
            Assert.Throws<COMException>(() => knm.AS_GetRecords("T", -1, out _, 0, "", ref param, ref owner));
            Assert.Throws<COMException>(() => knm.EjecutarSQL(new object[] { "SELECT 1" }, out _, out _));
        }
    }
}
