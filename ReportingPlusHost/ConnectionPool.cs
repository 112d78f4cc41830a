/*
 * Loads every Connection element of a pool file into a list and looks entries up by key. A read
 * error shows a warning and stops reading but keeps the connections parsed so far. A missing file
 * gives an empty pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ReportingPlusHost
{
	internal class ConnectionPool
	{
		private const string XML_CONNECTION = "Connection";

		internal List<ConnectionConfig> Pool = new List<ConnectionConfig>();

		internal ConnectionPool(string connectionPoolPath)
		{
			if(File.Exists(connectionPoolPath))
			{
				XmlTextReader xml = null;
				try
				{
					xml = new XmlTextReader(new StreamReader(connectionPoolPath, Encoding.UTF8));

					while(xml.Read())
					{
						if(xml.NodeType == XmlNodeType.Element && xml.Name == XML_CONNECTION)
						{
							var config = new ConnectionConfig();
							config.ReadConnection(xml);
							Pool.Add(config);
						}
					}
				}
				catch(Exception ex)
				{
					MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				finally
				{
					if(xml != null)
						xml.Close();
				}
			}
		}

		/// <summary>
		/// Returns the first entry whose Key matches exactly, or null. Entries read without a Key
		/// attribute hold an empty key, so they match the empty string.
		/// </summary>
		internal ConnectionConfig Get(string key)
		{
			foreach(ConnectionConfig connection in Pool)
				if(connection.Key == key)
					return connection;

			return null;
		}
	}
}
