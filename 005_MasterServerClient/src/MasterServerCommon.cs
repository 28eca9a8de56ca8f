/*
 * Shared protocol pieces for the master and account servers: byte codes for message types and
 * results, a salted password hash, a MAC lookup and a character filter. It also holds an
 * account-creation message that validates itself and round-trips through a Lidgren buffer, and
 * join tokens derived from a host secret and a joiner's address.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Lidgren.Network;

namespace MasterServerCommon
{
	// Message types of the master and account server protocol; byte 0 of every out-of-band message.
	public enum NMSMessageType : byte
	{
		/// <summary>
		/// Members take codes from 0 in declaration order, so inserting or reordering one changes
		/// what goes on the wire.
		/// </summary>
		ChallengeRequest,
		ChallengeResponse,
		ChallengeAnswer,
		AuthenticationResult,
		Heartbeat,
		HostingInfo,
		HostingInfoUnused,
		RequestListing,
		MasterServerResponseListing,
		RequestIntroduction,
		Ping,
		Pong,
		Disconnected,
		CreateChar,
		CreateDemoChar,
		CreateCharResult,
		QueryUsername,
		UsernameResult,
		QuerySerial,
		SerialResult,
	}

	public enum NMSAuthStatus : byte
	{
		Success,
		Failure,
		RoleCheckFailed,
		VersionCheckFailed,
		AlreadyConnected,
	}

	public enum NMSResponseMessage : byte
	{
		NO_ERROR,
		NO_NAME,
		NO_SERIAL,
		SERIAL_WRONG_LENGTH,
		COULD_NOT_DELETE,
		NAME_NULL,
		NO_NAME_FOUND,
		ACCOUNT_NOT_CREATED,
		NO_SERIAL_INSERTED,
		SERIAL_WRONG_LENGHT,
		LOGIN_NOT_VALID,
		SUBSCRIPTION_ALREADY_FULL,
		SUBSCRIPTION_ALREADY_DEMO,
		SERIAL_COULD_NOT_BE_UPGRADED,
		NAME_NULL_OR_EMPTY,
		EMPTY_LOGIN,
		CHOSEN_NAME,
		INVALID_AUTHENTICATION,
		UNUSABLE_AUTHENTICATION,
		UNUSABLE_EMAIL,
		INVALID_PASSWORD,
		ARC_ALREADY_EXISTS,
		DEMO_ALREADY_EXISTS,
		UPGRADED_TO_ARC,
		NEW_ACC_ARC,
		UPGRADED_TO_DEMO,
		NEW_ACC_DEMO,
	}

	public enum NetGamePingStatus
	{
		None,
		RemotePingRequestSent,
		PunchThroughPingRequestSent,
		Improving,
		PingResolved,
		Failed,
	}

	public interface INetMasterClient<T>
	{
	}

	public static class MasterServerUtility
	{
		// The challenge answer: MD5 of the master's 16-byte salt followed by the UTF-8 password.
		public static byte[] GenerateHash(byte[] salt, string password)
		{
			// A null password hashes as an empty one, which gives the MD5 of the salt alone.
			byte[] pass = Encoding.UTF8.GetBytes(password ?? "");
			byte[] all = new byte[salt.Length + pass.Length];
			Buffer.BlockCopy(salt, 0, all, 0, salt.Length);
			Buffer.BlockCopy(pass, 0, all, salt.Length, pass.Length);
			return MD5.HashData(all);
		}

		public static PhysicalAddress GetMacAddress()
		{
			// The first non-loopback interface with a non-empty address wins, in the order the
			// system lists them; if none qualifies, PhysicalAddress.None is returned.
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
				if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.GetPhysicalAddress().GetAddressBytes().Length > 0)
					return nic.GetPhysicalAddress();
			return PhysicalAddress.None;
		}

		// Keeps letters, digits, spaces, '-' and '_' (user names and "AAAA BBBB CCCC DDDD" serials).
		public static string Clean(string text)
		{
			StringBuilder clean = new StringBuilder();
			foreach (char c in text ?? "")
				if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_')
					clean.Append(c);
			return clean.ToString();
		}
	}

	public class AccountCreationMessage
	{
		public string Username;
		public string Password;
		public string Email;
		public string Serial;
		public byte[] MacAddress;

		public AccountCreationMessage(string username, string password, string email, string serial, byte[] macAddress)
		{
			Username = username ?? "";
			Password = password ?? "";
			Email = email ?? "";
			Serial = serial ?? "";
			MacAddress = macAddress ?? new byte[0];
		}

		public bool ValidateMessage(bool isDemo, bool checkEmail, out string failMessage)
		{
			failMessage = null;
			// A name passes only if Clean leaves it unchanged and it is not made up only of
			// spaces.
			if (Username.Trim() == "" || Username != MasterServerUtility.Clean(Username))
				failMessage = "Username is empty or contains illegal characters";
			else if (Password == "")
				failMessage = "Password is empty";
			else if (checkEmail && (Email.IndexOf('@') < 1 || Email.IndexOf('.', Email.IndexOf('@')) < 0))
				failMessage = "E-mail address is not valid";
			else if (!isDemo && (Serial.Length != 19 || Serial != MasterServerUtility.Clean(Serial)))
				failMessage = "Serial is not valid";
			// Only the first failing check is reported.
			return failMessage == null;
		}

		public void Encode(NetBuffer buffer)
		{
			buffer.Write(Username);
			buffer.Write(Password);
			buffer.Write(Email);
			buffer.Write(Serial);
			// Decode reads this byte as the MAC's length, for example 6 for a typical Ethernet
			// address.
			buffer.Write((byte)MacAddress.Length);
			buffer.Write(MacAddress);
		}

		public static AccountCreationMessage Decode(NetBuffer buffer)
		{
			// C# evaluates arguments left to right, so the fields are read in the order Encode
			// wrote them.
			return new AccountCreationMessage(buffer.ReadString(), buffer.ReadString(), buffer.ReadString(), buffer.ReadString(), buffer.ReadBytes(buffer.ReadByte()));
		}
	}

	// A host's secret and a joiner's address give the token the master hands that joiner with the listing.
	public static class JoinToken
	{
		public static uint CreateJoinToken(uint secret, IPAddress address)
		{
			byte[] addr = address.GetAddressBytes();
			// The input is the 4-byte secret followed by the address bytes: 8 bytes for IPv4, 20
			// for IPv6.
			byte[] all = new byte[4 + addr.Length];
			BitConverter.GetBytes(secret).CopyTo(all, 0);
			addr.CopyTo(all, 4);
			// The token is the first four bytes of the MD5 digest, so the same secret and address
			// always give the same token.
			return BitConverter.ToUInt32(MD5.HashData(all), 0);
		}

		public static bool VerifyJoinToken(uint token, uint secret, IPAddress address)
		{
			return token == CreateJoinToken(secret, address);
		}
	}
}
