/*
 * Runs the game's site clients against the Python site stub, started once per test. The
 * constructor starts the stub on a free port and points Auth.ApiBase at it, and Dispose stops it
 * and clears Session. Register creates an account and returns its token, and SignIn puts a login
 * and token straight into the static Session. Rooms, friends, the WebSocket gateway and the update
 * check are then driven through RoomsApi, GameClient and the game executable.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ChaosArena.Tests
{
    // The game's own site clients (Auth, RoomsApi, GameClient, UpdateChecker) against stubs/site.py.
    public class SiteTests : IDisposable
    {
        static readonly string Server = Run.Bin("ChaosArena", "ChaosArenaServer.exe");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own port and its own
        /// stub.
        /// </summary>
        readonly int _port = Run.FreePort();
        readonly Proc _site;

        static Proc StartSite(int port, string extra)
        {
            // The server executable's path goes on the stub's command line, and extra adds further
            // options.
            var site = new Proc("python3", "\"" + Path.Combine(Run.Root, "stubs", "site.py") + "\" --listen 127.0.0.1:" + port
                + " --server-exe \"" + Server + "\" " + extra, new string[0]);
            // Waiting for the stub's start-up line makes sure it is listening before any request.
            Assert.True(site.WaitOutput("site stand-in", 10000), site.Output);
            return site;
        }

        public SiteTests()
        {
            _site = StartSite(_port, "");
            Auth.ApiBase = "http://127.0.0.1:" + _port;
        }

        public void Dispose()
        {
            _site.Dispose();
            Session.Clear();
        }

        static string Register(string login)
        {
            string err;
            // Passing true registers a new account. The round-trip test shows that a second
            // registration of the same login fails.
            string token = Auth.Login(login, "пароль", true, out err);
            Assert.True(token != null, err);
            return token;
        }

        /// <summary>
        /// Sets the session directly, with no request to the stub.
        /// </summary>
        static void SignIn(string login, string token) { Session.Token = token; Session.Login = login; }

        [Fact]
        public void SignInAndSessionRoundTrip()
        {
            Register("аня");
            string err;
            string token = Auth.Login("аня", "пароль", false, out err);
            Assert.NotNull(token);
            Assert.Null(Auth.Login("аня", "не тот", false, out err));
            Assert.Equal("неверный логин или пароль", err);
            // Registering a login that is already taken fails with its own message.
            Assert.Null(Auth.Login("аня", "пароль", true, out err));
            Assert.Equal("логин уже занят", err);

            // Session files go to a fresh folder, and this setting holds for the whole process.
            Environment.SetEnvironmentVariable("CHAOS_SESSION_DIR", Run.TempDir());
            SignIn("аня", token);
            Auth.SaveSession();
            Session.Clear();
            Auth.LoadSession();
            Assert.Equal(token, Session.Token);
            Assert.Equal("аня", Session.Login);
            Session.Clear();
            Auth.SaveSession();
            // Saving an empty session removes the file instead of writing a blank one.
            Assert.False(File.Exists(Auth.SessionPath));
        }

        [Fact]
        public void PrivateRoomWithPasswordInviteAndPlay()
        {
            string owner = Register("хозяин"), guest = Register("гость"), friend = Register("третий");
            SignIn("хозяин", owner);
            RoomInfo room;
            string err;
            // Creates a private, password-protected room. The owner must then see it listed with
            // both flags.
            Assert.True(RoomsApi.Create("Берлога", "chaos", true, 0, "тайна", false, out room, out err), err);
            var mine = RoomsApi.List(out err).Single(r => r.Id == room.Id);
            Assert.True(mine.Mine && mine.HasPassword && mine.Private);
            Assert.True(RoomsApi.Invite(room.Id, "третий", out err), err);

            SignIn("гость", guest);
            // A user who was not invited sees no private room in the list.
            Assert.Empty(RoomsApi.List(out err));
            int port;
            Assert.False(RoomsApi.Join(room.Id, "не та", out port, out err));
            Assert.Equal("неверный пароль", err);
            // An invite from someone other than the owner is refused.
            Assert.False(RoomsApi.Invite(room.Id, "гость", out err));
            Assert.True(RoomsApi.Join(room.Id, "тайна", out port, out err), err);
            // Join returns the port of the room's own game server.
            Assert.Equal(room.Port, port);

            // the room's server checks the token with the stand-in (CHAOS_SERVER_API)
            using (var c = new GameClient { Token = guest })
            {
                Assert.True(c.Connect("127.0.0.1", port, "кто-то", null), c.Error);
                Assert.True(Run.WaitFor(() => c.Latest != null, 5000));
                // With a token, the player's name comes from the account, not from the nick passed
                // to Connect.
                Assert.Equal("гость", c.Latest.Find(c.MyId).Name);
            }
            using (var c = new GameClient { Token = "0123abcd" })
            {
                Assert.False(c.Connect("127.0.0.1", port, "чужой", null));
                // An unknown token is refused at connect, with a session-expired message.
                Assert.Contains("Сессия истекла", c.Error);
            }

            SignIn("третий", friend);
            Assert.True(RoomsApi.List(out err).Single(r => r.Id == room.Id).Invited);
            // An invited user joins with an empty password.
            Assert.True(RoomsApi.Join(room.Id, "", out port, out err), err);
        }

        [Fact]
        public void FriendsAddListSearchRemove()
        {
            string me = Register("я_сам");
            Register("друг_один");
            Register("другой");
            SignIn("я_сам", me);
            string err;
            Assert.True(RoomsApi.AddFriend("друг_один", out err), err);
            // Adding oneself, or a login that does not exist, fails.
            Assert.False(RoomsApi.AddFriend("я_сам", out err));
            Assert.False(RoomsApi.AddFriend("никто", out err));
            var friends = RoomsApi.Friends(out err);
            Assert.Equal("друг_один", friends.Single().Login);
            Assert.True(friends[0].Online);
            // Search ignores case and matches part of the login, so "ДРУГ" finds both accounts.
            // OrderBy fixes the order for the comparison.
            Assert.Equal(new[] { "друг_один", "другой" }, RoomsApi.Search("ДРУГ", out err).Select(f => f.Login).OrderBy(l => l));
            Assert.True(RoomsApi.RemoveFriend("друг_один", out err), err);
            Assert.Empty(RoomsApi.Friends(out err));
            // Removing someone who is no longer a friend fails.
            Assert.False(RoomsApi.RemoveFriend("друг_один", out err));
        }

        [Fact]
        public void GatewayBridgesWebSocketToTheGameServer()
        {
            Auth.AllowGuests = true;
            int port = Run.FreePort();
            string error;
            using (var server = new GameServer())
            {
                Assert.True(server.Start(port, "Тест", 1, GameMode.Chaos, 0, out error), error);
                // WsPort points at the stub, which bridges the WebSocket connection to the game
                // server's TCP port.
                using (var c = new GameClient { UseWebSocket = true, WsPort = _port })
                {
                    Assert.True(c.Connect("127.0.0.1", port, "Шлюз", null), c.Error);
                    // Two players: the server's one bot and this client.
                    Assert.True(Run.WaitFor(() => c.Latest != null && c.Latest.Players.Count == 2, 5000));
                }
            }
            // nothing listens there: the gateway answers 502, and the client shows its status line
            using (var c = new GameClient { UseWebSocket = true, WsPort = _port })
            {
                Assert.False(c.Connect("127.0.0.1", Run.FreePort(), "Шлюз", null));
                Assert.Contains("502", c.Error);
            }
        }

        [Fact]
        public void TestUpdateChecksTheServedFile()
        {
            // The file name carries the version that the stub announces.
            string dir = Run.TempDir(), file = Path.Combine(dir, "ChaosArena-3.0.1.exe");
            File.WriteAllText(file, "новая сборка");
            int port = Run.FreePort();
            string game = Path.Combine(Run.Here, "ChaosArena.exe"), output;
            string[] env = { "CHAOS_UPDATE_URL", "http://127.0.0.1:" + port + "/api/version", "CHAOS_TEMP_DIR", dir };
            using (StartSite(port, "--update-file \"" + file + "\" --update-version 3.0.1"))
            {
                // The check exits 0 when the downloaded file matches, and the log reports the
                // match.
                Assert.Equal(0, Run.Exe(out output, game, "--test-update", env));
                Assert.Contains("совпадает", File.ReadAllText(Path.Combine(Run.Here, "update-test.log")));
                File.AppendAllText(file, "!");
                // One appended byte makes the served file differ, and the check then exits 3.
                Assert.Equal(3, Run.Exe(out output, game, "--test-update", env));
            }
            // With the stub stopped, the check exits 2.
            Assert.Equal(2, Run.Exe(out output, game, "--test-update", env));
        }
    }
}
