using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.IO.IsolatedStorage;
using System.Threading;
using Microsoft.Phone.Tasks;

namespace Nokia.CityLens.BL
{
	/*
	 * HowTo:
	 * TraceLogger.Init();
	 * TraceLogger.LogMsg("foo");
	 *
	 * Start TLserver on target computer. Wait for "PC recording" to appear. It will tell your target PCs IP address e.g. 192.168.1.72
	 * Set TraceLogger_ServerName to point to that IP address in application manifest.
	 *
	 * If TraceLogger_ServerName == (empty) app will log to a file
	 *
	 */

	public class TraceLogger
	{

		public int Port { get; private set; }
		public string HostName { get; private set; }

		const string fileName = "cltl.txt";
		const string previousFileName = "cltlprev.txt";
		const long bufferMax = 32200;


		TextWriter tw;

		static TraceLogger instance;


		/// <summary>
		/// This is shared by the connect wait and every send wait, and only one such operation is
		/// outstanding at a time.
		/// </summary>
		static AutoResetEvent clientDone = new AutoResetEvent(false);
		static AutoResetEvent dataPending = new AutoResetEvent(false);
		static List<TraceLoggerMessage> MsgList = new List<TraceLoggerMessage>();
		bool showTimeStamp;

		bool connected;
		Socket socket;

		bool running;

		string previousLog = string.Empty;


		TraceLogger()
		{

			HostName = AppSettings.GetSetting("TraceLogger_ServerName");
			if (HostName != null && HostName.Length > 0)
				Port = Convert.ToInt32(AppSettings.GetSetting("TraceLogger_ServerPort"));

		}

		/// <summary>
		/// Calls to this method are dropped at compile time in builds without DEBUG, and so is the
		/// evaluation of their arguments.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Init()
		{

			if (instance == null)
			{
				instance = new TraceLogger();
				// This must run before connect, because file logging deletes and recreates the
				// current log file.
				instance.backupPreviousLog();
				instance.connect();
			}
		}

		[Conditional("DEBUG")]
		public static void LogMsg(string msg)
		{
			lock (MsgList)
				MsgList.Add(new TraceLoggerMessage() { Msg = msg, TimeStamp = DateTime.Now });

			// Messages logged before a sink exists stay in the list, and connect signals the queue
			// once setup ends.
			if (instance != null && (instance.connected || instance.tw != null))
				dataPending.Set();
		}

		[Conditional("DEBUG")]
		public static void LogMsg(string format, params object[] args)
		{
			// Formatting happens on the caller's thread, so a format error surfaces there.
			LogMsg(string.Format(format, args));
		}

		[Conditional("DEBUG")]
		public static void Shutdown()
		{
			if (instance != null)
			{
				instance.running = false;
				dataPending.Set();
				// After this, SendPreviousLog finds no previous session file to read.
				instance.deleteFile(IsolatedStorageFile.GetUserStoreForApplication(), previousFileName);
			}
		}

		[Conditional("DEBUG")]
		internal static void SendPreviousLog()
		{
			if (instance != null)
			{
				bool wasTruncated = instance.readPreviousLog();

				if (!string.IsNullOrEmpty(instance.previousLog))
				{
					EmailComposeTask email = new EmailComposeTask();
					email.To = "debug-reports@mail.example";
					email.Subject = "City Lens TraceLogger report";

					// Write the body at the end and flush if it is too long
					if (wasTruncated)
						email.Body = "The log was too long and only the end section is being sent.\r\n";

					email.Body += instance.previousLog;

					email.Show();

					// The log is cleared once handed to the compose task, but the file remains
					// until Shutdown.
					instance.previousLog = string.Empty;
				}
			}
		}

		[Conditional("DEBUG")]
		internal static void ShowTimeStamp(bool addTimeStamp)
		{
			if (instance != null)
				instance.showTimeStamp = addTimeStamp;
		}

		private void backupPreviousLog()
		{
			try
			{
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				{
					if (store.FileExists(fileName))
					{
						// A previous log left by a run that ended without Shutdown would block the move.
						deleteFile(store, previousFileName);
						store.MoveFile(fileName, previousFileName);
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// This runs whether or not the move succeeded, and deleteFile ignores a missing
				// file.
				deleteFile(IsolatedStorageFile.GetUserStoreForApplication(), fileName);
			}
		}

		private bool readPreviousLog()
		{
			bool truncated = false;

			try
			{
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				{
					if (store.FileExists(previousFileName))
					{
						using (var stream = store.OpenFile(previousFileName, FileMode.Open, FileAccess.Read))
						{
							// Only the last bufferMax units are read. A 40000-byte file gives
							// readStart 7800 and length 32200, while a 1000-byte file reads from
							// 0.
							long readStart = stream.Length > bufferMax ? stream.Length - bufferMax : 0;
							long length = Math.Min(stream.Length, bufferMax);

							if (readStart > 0)
							{
								// Seek to correct offset, and report to the caller that losts stuff is getting sent
								stream.Seek(readStart, SeekOrigin.Begin);
								truncated = true;
							}


							using (TextReader tr = new StreamReader(stream))
							{
								char[] buf = new char[length];
								int read = tr.ReadBlock(buf, 0, buf.Length);
								instance.previousLog = new string(buf, 0, read);
								tr.Close();
							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				Debug.WriteLine("INTERNAL ERROR: " + exc.ToString());
			}

			return truncated;
		}

		// Consumer thread
		void readList()
		{
			// While running...
			running = true;
			while (running)
			{

				// Wait until new data or a shutdown request is made...
				dataPending.WaitOne();

				TraceLoggerMessage m = null;

				// There may be multiple strings in the queue, read as many as there is
				// Lock the queue while accessing it
				lock (MsgList)
				{
					if (MsgList.Count > 0)
					{
						m = MsgList[0];
						MsgList.RemoveAt(0);
					}
				}


				while (m != null)
				{

					string ts = showTimeStamp ? m.TimeStamp.ToString() : string.Empty;
					var msg = ts + m.Msg;

					if (connected)
					{

						// Specify an async op on existing socket to send data
						byte[] b = System.Text.Encoding.UTF8.GetBytes(msg + "\n");
						var e = new SocketAsyncEventArgs();
						e.Completed += new EventHandler<SocketAsyncEventArgs>(SocketEventArg_Completed);
						e.SetBuffer(b, 0, b.Length);

						// SendAsync returns false when it finished synchronously, and then
						// Completed is not raised, so waiting here would hang.
						if (socket.SendAsync(e))
							clientDone.WaitOne();

					}
					else if (tw != null)
					{
						// Write text line to file
						tw.WriteLine(msg);
						// Flushing every line keeps the file complete up to the last message if
						// the app stops abruptly.
						tw.Flush();
					}


					m = null;
					// Check that there's more data in the queue
					// and don't wait for new data yet
					lock (MsgList)
					{

						if (MsgList.Count > 0)
						{
							m = MsgList[0];
							MsgList.RemoveAt(0);
						}

					}
				}
			}

			// Consumer thread shutdown requested, close connections here
			if (socket != null)
				socket.Close();


			if (tw != null)
				tw.Close();

		}

		void connect()
		{

			// An empty or missing host name means the log goes straight to a file.
			if (!string.IsNullOrEmpty(HostName))
			{

				// Specify an async op on socket to connect to server

				SocketAsyncEventArgs connectSocketArg = new SocketAsyncEventArgs();
				DnsEndPoint hostEntry = new DnsEndPoint(HostName, Port);
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				connectSocketArg.Completed += new EventHandler<SocketAsyncEventArgs>(SocketEventArg_Completed);
				connectSocketArg.RemoteEndPoint = hostEntry;

				// The same rule applies as for sends: wait only when completion will be reported
				// through SocketEventArg_Completed.
				if (socket.ConnectAsync(connectSocketArg))
					clientDone.WaitOne();
				else
					processConnect(connectSocketArg);

			}
			else
			{
				logToFile();
				startConsumerThread();
			}

			// Signal the queue so that logging cn start
			// even before the server has responded
			dataPending.Set();
		}

		private static void SocketEventArg_Completed(object sender, SocketAsyncEventArgs e)
		{
			switch (e.LastOperation)
			{
				case SocketAsyncOperation.Connect:
					instance.processConnect(e);
					break;

				case SocketAsyncOperation.Send:
					processSend(e);
					break;

				// Receive is never started, so this completion is ignored.
				case SocketAsyncOperation.Receive:
					break;

				default:
					// Shouldn't occur
					throw new Exception("Invalid socket operation completed");
			}
		}

		private void processConnect(SocketAsyncEventArgs e)
		{
			// A failed connection falls back to the file, so logging continues without the server.
			connected = e.SocketError == SocketError.Success;
			if (!connected)
				logToFile();

			// The waiting log entry has been handled, signal the consumer thread to pick a new log entry to send
			startConsumerThread();
		}

		// Let the main thread go forward, since the logging has been setup
		// Start the consumer thread so the logging data can be processed
		private void startConsumerThread()
		{
			// This releases Init, which waits in connect. The consumer thread starts on every
			// path, whether logging to the socket or to the file.
			clientDone.Set();

			Thread consumerThread = new Thread(new ThreadStart(readList));
			consumerThread.Name = "TraceLogger";
			consumerThread.Start();
		}

		// Setup logging to file
		private void logToFile()
		{
			try
			{
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				{
					// Remove debug log file, if it exists...
					deleteFile(store, fileName);

					// ..and open a new log file
					tw = new StreamWriter(store.CreateFile(fileName));
				}
			}
			catch (Exception)
			{
			}


		}

		//Called when the sent data has been sent
		static void processSend(SocketAsyncEventArgs e)
		{
			// Signal that more log strings can be processed from the queue
			clientDone.Set();

		}

		/// <summary>
		/// Errors are swallowed, so deleting a file that does not exist is harmless.
		/// </summary>
		void deleteFile(IsolatedStorageFile store, string fname)
		{
			try
			{
				store.DeleteFile(fname);
			}
			catch (Exception)
			{
			}
		}
	}


	/// <summary>
	/// The parameterless constructor stamps the creation time, and LogMsg sets TimeStamp again
	/// anyway.
	/// </summary>
	public class TraceLoggerMessage
	{
		public string Msg { get; set; }
		public DateTime TimeStamp { get; set; }

		public TraceLoggerMessage()
			: this(string.Empty, DateTime.Now)
		{
		}

		public TraceLoggerMessage(string msg, DateTime dt)
		{
			Msg = msg;
			TimeStamp = dt;
		}


	}

}
