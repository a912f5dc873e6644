/*
 * Calls the campus web service helpers against the local server and checks the dynamic result's
 * success flag, data and message.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace TALROTEC.Tests
{
    // Runs against stubs/campus_service.py, which test.sh starts for software.campus.example.
    public class CampusServiceTests
    {
        [Fact]
        public async Task GetPublicIPInfoReturnsTheCallersAddressAndCampusFlag()
        {
            var json = await ProjUtil.GetPublicIPInfo();
            Assert.True(json.success);
            // data is read as a dictionary keyed by field name, so fields are looked up by string
            // rather than as members.
            var data = (IDictionary<string, object>)json.data;
            // The local server sees the loopback caller, and still flags it as on the campus
            // network.
            Assert.Equal("127.0.0.1", data["ip"]);
            Assert.Equal(true, data["isSchoolNetwork"]);
        }

        [Fact]
        public async Task OuterLoginAcceptsAListedAccount()
        {
            var json = await ProjUtil.OuterLogin("student01", "campus-pass");
            Assert.True(json.success);
            Assert.Equal("student01", ((IDictionary<string, object>)json.data)["u_id"]);
        }

        [Fact]
        public async Task OuterLoginRefusesAWrongPasswordWithTheServersMessage()
        {
            var json = await ProjUtil.OuterLogin("student01", "wrong");
            Assert.False(json.success);
            // Both languages come back in one message, separated by a newline.
            Assert.Equal("帳號或密碼錯誤！\nWrong account or password!", json.message);
        }
    }
}
