using System;
using System.IO;
using System.Threading;

// The master, message-of-the-day and account stand-in, run in-process from a folder of its own with the given
// masterserver.txt, accounts.txt and (where given) motd.txt. Also compiled into the game's and the server's tests.
public class MasterStandIn : IDisposable
{
	readonly string m_dir = Directory.CreateTempSubdirectory().FullName;
	readonly MasterServerStandIn.MasterServer m_server;
	readonly Thread m_thread;

	public MasterStandIn(string settings, string accounts, string motd = null)
	{
		File.WriteAllText(Path.Combine(m_dir, "masterserver.txt"), settings);
		File.WriteAllText(Path.Combine(m_dir, "accounts.txt"), accounts);
		if (motd != null)
			File.WriteAllText(Path.Combine(m_dir, "motd.txt"), motd);
		m_server = new MasterServerStandIn.MasterServer(Path.Combine(m_dir, "masterserver.txt"));
		m_server.Start();
		m_thread = new Thread(m_server.Run);
		m_thread.Start();
	}

	public void Dispose()
	{
		m_server.Stop();
		m_thread.Join();
		Directory.Delete(m_dir, true);
	}
}
