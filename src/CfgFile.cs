using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace FocusPockus
{
	internal class CfgFile
	{
		internal string this[string strKey]
		{
			set { hashTable[strKey] = value; }
			get { return (string)hashTable[strKey]; }
		}
		protected string m_strFileName;
		protected Hashtable hashTable = new Hashtable();

		public CfgFile(string strFileName)
		{
			m_strFileName = strFileName;

			if (!File.Exists(strFileName))
			{
				// Create the default configuration file
				hashTable["LoadAnimation"]="1";
				hashTable["DemosaicAnimation"]="1";
				hashTable["AutoContrastTolerance"]="0.1";
				hashTable["ViewWidth"]="180";
				hashTable["ViewHeight"]="180";
				hashTable["SaveStartLocation"]="1";
				hashTable["FileNamesAsBmp"]="1";
				string strPath = Assembly.GetExecutingAssembly().GetName().CodeBase;
				// The local path of the CodeBase URI with "/" separators, on Windows and on Mono
				// alike, then cut at the last slash to leave the folder.
				strPath = new Uri(strPath).LocalPath.Replace('\\', '/');
				strPath = strPath.Substring(0,strPath.LastIndexOf("/"));
				hashTable["StartLocation"]=strPath;
				
				SaveFile();
			}
			else
			{
				// load the file keys
				ReadFile();
			}
		}

		protected void ReadFile()
		{
			using(StreamReader strmIn = File.OpenText(m_strFileName))
			{
				for(string strLine=strmIn.ReadLine(); strLine!=null; strLine=strmIn.ReadLine())
				{
					strLine = strLine.Trim();
					if (!strLine.StartsWith("#"))
					{
						// Split on the first = only, so a value may contain =.
						string[] tmp = strLine.Split(new char[]{'='}, 2);
						if (tmp.Length>1)
						{
							tmp[0]=tmp[0].Trim();
							string value = tmp[1];

							// A value in double quotes keeps only the text before its closing
							// quote, so a # inside the quotes stays part of the value.
							if (value.StartsWith("\""))
							{
								// remove any leading " symbols
								value = value.Trim(new char[]{'"'});
								// remove any trailing "
								string[] tmp2 = value.Split(new char[]{'"'});
								value = tmp2[0];
							}
							else if (value.StartsWith("'"))
							{
								// remove any leading ' symbols
								value = value.Trim(new char[]{'\''});
								// remove any trailing '
								string[] tmp2 = value.Split(new char[]{'\''});
								value = tmp2[0];
							}
							else
							{
								// remove any comments 
								string[] tmp2 = value.Split(new char[]{'#'});
								value = tmp2[0];
								value = value.Trim();
								// remove any leading and trailing " symbols
								if (value.StartsWith("\"") && value.EndsWith("\""))
								{
									value = value.Trim(new char[]{'"'});
								}
								// remove any leading and trailing ' symbols
								else if(value.StartsWith("'") && value.EndsWith("'"))
								{
									value = value.Trim(new char[]{'\''});
								}
							}

							// A key that appears twice in the file takes its last value
							hashTable[tmp[0]]=value;
						}
					}
				}
				strmIn.Close();
			}
		}

		internal void SaveFile()
		{
			using(StreamWriter strmOut = File.CreateText(m_strFileName))
			{
				foreach(DictionaryEntry pair in hashTable)
				{
					// Every value is written inside double quotes, which ReadFile strips again on
					// load.
					strmOut.Write(pair.Key.ToString());
					strmOut.Write("=\"");
					strmOut.Write(pair.Value.ToString());
					strmOut.WriteLine("\"");
				}
				strmOut.Flush();
				strmOut.Close();
			}
		}

		/// <summary>
		/// Rereads the file on every call and returns null when the key is absent; values set
		/// through the indexer but not saved are not seen.
		/// </summary>
		internal string ReadString(string strKey)
		{
			string strRet = null;
			using(StreamReader strmIn = File.OpenText(m_strFileName))
			{
				for(string strLine=strmIn.ReadLine(); strLine!=null; strLine=strmIn.ReadLine())
				{
					strLine = strLine.Trim();
					if (!strLine.StartsWith("#"))
					{
						string[] tmp = strLine.Split(new char[]{'='}, 2);
						if (tmp.Length>1)
						{
							tmp[0]=tmp[0].Trim();
							if (tmp[0]==strKey)
							{
								strRet=tmp[1];

								// remove any comments; a quoted value ends at its closing quote, so a #
								// inside the quotes stays part of the value
								string[] tmp2 = (strRet.StartsWith("\"") || strRet.StartsWith("'"))
									? new string[]{strRet.Split(strRet[0])[1]} : strRet.Split(new char[]{'#'});
								strRet = tmp2[0];
								strRet = strRet.Trim();

								if (strRet.StartsWith("\"") && strRet.EndsWith("\""))
								{
									// remove any leading and trailing " symbols
									strRet = strRet.Trim(new char[]{'"'});
								}
								else if (strRet.StartsWith("'") && strRet.EndsWith("'"))
								{
									// remove any leading and trailing ' symbols
									strRet = strRet.Trim(new char[]{'\''});
								}

								break;
							}
						}
					}
				}
				strmIn.Close();
			}
			return strRet;
		}
	}
}
