/*
 * Reads and writes banks of NFC tag memory that a ConfigureReadWrite describes, where a bank may
 * also have a backup copy at a second address. ReadLoop waits for a reader and a tag, then
 * ReadBankInfor reads each bank and its backup and fills three parallel arrays: latest (the copy
 * with the higher Index), old (the other copy) and update (an editable copy of the latest data).
 * The typed Write and Read methods, addressed by bank number or by named content, work only on the
 * update array, and UpdateWriteContent copies configured values into it. WriteLoop compares the
 * update array with both stored copies in 4-byte pages, raises Index, recomputes the CRC and
 * writes only the changed pages. ReadLoop must have succeeded first, because every bank lookup
 * searches only the update array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;

using NfcReadWrite.JsonConfigure;

using NfcReadWrite.NfcHandle.Base;
namespace NfcReadWrite.NfcHandle
{
	public class RW5BanksInfo1 :RWBankInfo
	{
		/// <summary>
		/// update date to write content
		/// </summary>
		/// <param name="rsBankInfo"></param>
		/// <param name="cwHandle"></param>
		public delegate void UpdateDataPreHanldeFunc(RW5BanksInfo1 rsBankInfo,ConfigureReadWrite cwHandle);
		/// <summary>
		/// Called at the start of both UpdateWriteContent overloads, before configured values are
		/// copied into the banks; may be null.
		/// </summary>
		public UpdateDataPreHanldeFunc updateDataPreHanldeFunc;
		public RW5BanksInfo1(ConfigureReadWrite cw,UpdateDataPreHanldeFunc updateDataPreHanldeFunc=null)
		{
			CwHandle = cw;
			// The three arrays are indexed by position in BankConfigureArray, not by BankNo. With
			// no banks configured they are never allocated here, and they keep this size even if
			// UpdateWriteContent later swaps in another configuration.
			if (cw.BankConfigureArray.Count != 0)
			{
				latestBankInfoArray = new BankInfo[cw.BankConfigureArray.Count];
				oldBankInfoArray = new BankInfo[cw.BankConfigureArray.Count];
				updateBankInfoArray = new BankInfo[cw.BankConfigureArray.Count];
			}
			this.updateDataPreHanldeFunc = updateDataPreHanldeFunc;
		}
		/// <summary>
		/// Linear search by BankNo; the first match wins and a missing bank throws rather than
		/// returning null.
		/// </summary>
		BankConfigure GetBankConfigure(int bankNo)
		{
			foreach (BankConfigure bf in CwHandle.BankConfigureArray)
			{
				if (bf.BankNo == bankNo)
				{
					return bf;
				}
			}
			throw new Exception("没有找到Bank Confiure" + bankNo.ToString());
		}
		/// <summary>
		/// Searches only the editable update copies, skipping slots that ReadBankInfor has not
		/// filled yet, so every bank-number read or write throws until that bank has been read.
		/// </summary>
		BankInfo GetBankInfo(int bankNo)
		{
			foreach (BankInfo bf in updateBankInfoArray)
			{
				if(bf==null)
				{
					continue;
				}
				if (bf.BankNo == bankNo)
				{
					return bf;
				}
			}
			throw	 new Exception("Can Not Find Bank " + bankNo.ToString());
		}
		/// <summary>
		/// The bank-number Write and Read overloads find the editable copy and pass the raw address
		/// and value to BankInfo; nothing is sent to the tag until WriteLoop runs.
		/// </summary>
		public void WriteUInt16Value(int bankNo, string value, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			bankInfo.WriteUInt16Value(value, address);
		}
		public void WriteInt16Value(int bankNo,string value,int address)
		{
			 BankInfo bankInfo=	 GetBankInfo(bankNo);
			 bankInfo.WriteInt16Value(value, address);
		}
		public void WriteUIntValue(int bankNo, string value, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			bankInfo.WriteUIntValue(value, address);
		}
		public void WriteIntValue(int bankNo, string value, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			 bankInfo.WriteIntValue(value, address);
		}
		public void WriteByteValue(int bankNo, string value, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			bankInfo.WriteByteValue(value, address);
		}
		public void WriteStringValue(int bankNo, string value, int address, int len)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			bankInfo.WriteStringValue(value, address,len);
		}
		public void WriteByteArray(int bankNo, string value, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			bankInfo.WriteByteArrayValue(value, address);
		}




		//以下为读取内容的函数
		public string ReadBCDValue(int bankNo, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			// Each nibble is appended as a decimal number, so the byte 0x42 yields "4" then "2",
			// giving "42".
			byte i=bankInfo.ReadByteValue(address);
			StringBuilder strBuilder=new StringBuilder(2);
			strBuilder.Append(i >> 4);
			strBuilder.Append(i & 0xf);
			return strBuilder.ToString();
		}
		public UInt16 ReadUInt16Value(int bankNo, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			return  bankInfo.ReadUInt16Value(address);
		}
		public Int16 ReadInt16Value(int bankNo, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			return  bankInfo.ReadInt16Value(address);
		}
		public UInt32 ReadUIntValue(int bankNo, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			return bankInfo.ReadUIntValue(address);
		}
		public Int32 ReadIntValue(int bankNo, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			return bankInfo.ReadIntValue(address);
		}
		public byte ReadByteValue(int bankNo, int address)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			return bankInfo.ReadByteValue(address);
		}
		public string ReadStringValue(int bankNo, int address,int MaxLength)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			return bankInfo.ReadStringValue(address,MaxLength);
		}
		public byte[] ReadByteArrayValue(int bankNo, int address,int length)
		{
			BankInfo bankInfo = GetBankInfo(bankNo);
			return bankInfo.ReadByteArrayValue(address, length);
		}



		/// <summary>
		/// Matches the name with an exact, case-sensitive comparison, returns the first matching
		/// entry's bank and hands its configured address back through the ref parameter; an unknown
		/// name throws.
		/// </summary>
		BankInfo GetBankInfo(List<HandleRWContent> handleRwContentList,string contentName,ref int address)
		{
			foreach (HandleRWContent hwc in handleRwContentList )
			{
				if (string.Equals(hwc.Name, contentName))
				{
					BankInfo bankInfo = GetBankInfo(hwc.BankNo);
					address = hwc.Address;
					return bankInfo;
				}
			}
			throw new Exception("Can Not Find " + contentName);
		}
		//以下为写函数
		public void WriteUInt16Value(string contentName,string value)
		{
			// The named overloads take the bank and address from the WriteReadArray entry, so
			// callers need only the content name and value.
			int address=0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName,ref address);
			bankInfo.WriteUInt16Value(value, address);
		}
		public void WriteInt16Value(string contentName, string value)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			bankInfo.WriteInt16Value(value, address);
		}
		public void WriteUIntValue(string contentName, string value)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			bankInfo.WriteUIntValue(value, address);
		}
		public void WriteIntValue(string contentName, string value)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			bankInfo.WriteIntValue(value, address);
		}
		public void WriteByteValue(string contentName, string value)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			bankInfo.WriteByteValue(value, address);
		}
		public void WriteStringValue(string contentName, string value, int len)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			bankInfo.WriteStringValue(value, address, len);
		}
		public void WriteByteArray(string contentName, string value)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			 bankInfo.WriteByteArrayValue(value, address);
		}
		//以下是读函数
		public UInt16 ReadUInt16Value(string contentName)
		{
			// Named reads look up the same entry as the writes and read from the editable copy, so
			// a value written earlier shows up here before WriteLoop sends it.
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			return bankInfo.ReadUInt16Value(address);
		}
		public Int16 ReadInt16Value(string contentName)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			return bankInfo.ReadInt16Value(address);
		}
		public UInt32 ReadUIntValue(string contentName)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			return bankInfo.ReadUIntValue(address);
		}
		public Int32 ReadIntValue(string contentName)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			return bankInfo.ReadIntValue(address);
		}
		public byte ReadByteValue(string contentName)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			return bankInfo.ReadByteValue(address);
		}
		public string ReadStringValue(string contentName,int maxLength)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			return bankInfo.ReadStringValue(address,maxLength);
		}
		public byte[] ReadByteArrayValue(string contentName, int length)
		{
			int address = 0;
			BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
			return bankInfo.ReadByteArrayValue(address, length);
		}


		/// <summary>
		/// The first two characters of the returned data are converted from hex with
		/// Convert.ToByte(string, 16) and stored in type. A non-empty message means the read failed.
		/// </summary>
		public bool ReadBackAddressInfo(ref string message, int bankAdd,int length, ref byte type)
		{
			// When the reader is missing or no tag answers, false is returned with message still
			// empty, so an empty message alone does not mean success.
			message = string.Empty;
			string str = string.Empty;
			//step1 check driver connect
			if (NFCRWHandle.CheckDriverConnect())
			{
				//step2 check has car;
				if (NFCRWHandle.Inventory())
				{
					str = NFCRWHandle.ReadNFCData(ref message, bankAdd, length, 3);
					if (!string.IsNullOrEmpty(message))
					{
						return false;
					}
					// Substring throws if the returned text is shorter than two characters.
					type = Convert.ToByte( str.Substring(0, 2), 16);
					return true;
				}
			}
			return false;
		}
		public bool ReadBankInfor(BankConfigure bankConfigure,int index, ref string message)
		{

			message = string.Empty;
			string str = string.Empty;
			//由于前面读ID的时候已经读过卡了，所有这里不需要再读卡
				str = NFCRWHandle.ReadNFCData(ref message, bankConfigure.Address, bankConfigure.Length, 3);
				if (!string.IsNullOrEmpty(message))
				{
					return false;
				}
				// A short or malformed reply is reported as false with no message, which ReadLoop
				// treats the same as a read error.
				byte[] bankData = BankInfo.HexToByte(str, bankConfigure.Length);
				if (bankData.Length != bankConfigure.Length)
				{
					return false;
				}
				//判断是否是有INdex
				BankInfo bkInfo = BankInfo.CreatBankInfor(bankData, bankConfigure.BankNo, bankConfigure.Address, false);

				message = string.Empty;
				BankInfo backUpBankInfo = null;
				byte[] backUpData = null;
				if (bankConfigure.BackUpAddress != 0)
				{
					str = NFCRWHandle.ReadNFCData(ref message, bankConfigure.BackUpAddress, bankConfigure.Length, 3);
					if (!string.IsNullOrEmpty(message))
					{
						return false;
					}
					backUpData = BankInfo.HexToByte(str, bankConfigure.Length);
					if (backUpData.Length != bankConfigure.Length)
					{
						return false;
					}
					backUpBankInfo = BankInfo.CreatBankInfor(backUpData, bankConfigure.BankNo, bankConfigure.BackUpAddress, false);
				}
				BankInfo needUpdataInfo = null;
				if (bankConfigure.BackUpAddress != 0)
				{
					// With a backup configured, at least one of the two copies must be valid;
					// otherwise the exception reaches ReadLoop, which retries.
					if (bkInfo == null && backUpBankInfo == null)
					{
						throw new Exception("Content Invalid, Maybe You need power driver to init content");
					}
					if (bkInfo == null)
					{
						// Only the backup is valid: it becomes latest, and the old slot is built
						// from the backup data at the primary address, so WriteLoop rewrites the
						// damaged primary from the good data.
						latestBankInfoArray[index] = backUpBankInfo;
						//when Increase set oldBankInfoArray value is same to bank info , don't need write 
						oldBankInfoArray[index] = BankInfo.CreatBankInfor(backUpData, bankConfigure.BankNo, bankConfigure.Address, true);
						needUpdataInfo = BankInfo.CreatBankInfor(backUpData, bankConfigure.BankNo, bankConfigure.BackUpAddress, false);
					}
					else if (backUpBankInfo == null)
					{
						// Only the primary is valid: the mirror of the case above, so the backup
						// address is rebuilt from the primary data.
						latestBankInfoArray[index] = bkInfo;
						oldBankInfoArray[index] = BankInfo.CreatBankInfor(bankData, bankConfigure.BankNo, bankConfigure.BackUpAddress, true);
						needUpdataInfo = BankInfo.CreatBankInfor(bankData, bankConfigure.BankNo, bankConfigure.Address, false);
					}
					else
					{
						// Both copies are valid and the higher Index wins; on a tie the backup is
						// treated as latest. For example, a primary Index of 7 against a backup
						// Index of 6 makes the primary latest.
						if (bkInfo.Index > backUpBankInfo.Index)
						{
							latestBankInfoArray[index] = bkInfo;
							oldBankInfoArray[index] =  backUpBankInfo;
							needUpdataInfo = BankInfo.CreatBankInfor(bankData, bankConfigure.BankNo, bankConfigure.Address, false);
						}
						else
						{
							latestBankInfoArray[index] = backUpBankInfo;
							//when Increase set oldBankInfoArray value is same to bank info , don't need write 
							oldBankInfoArray[index] = bkInfo;
							needUpdataInfo = BankInfo.CreatBankInfor(backUpData, bankConfigure.BankNo, bankConfigure.BackUpAddress, false);
						}
					}
				}
				else
				{
					// Without a backup the old slot stays null, so WriteLoop only diffs and writes
					// the primary.
					latestBankInfoArray[index] = bkInfo;
					oldBankInfoArray[index] = backUpBankInfo;
					needUpdataInfo = BankInfo.CreatBankInfor(bankData, bankConfigure.BankNo, bankConfigure.Address, false);
				}
				// The editable copy is always built from the latest data at the latest copy's
				// address, so diffing it against latest gives exactly the user's edits.
				updateBankInfoArray[index] = needUpdataInfo;
				return true;
		}

		/// <summary>
		/// 将需要写的信息放入writeContentList中
		/// </summary>
		/// <param name="writeContentList"></param>
		/// <param name="sourceBankInfoArray"></param>
		/// <param name="destBankInfoArray"></param>
		public void GetNeedWriteContent(List<WriteContent> writeContentList,BankInfo[] sourceBankInfoArray,BankInfo[] destBankInfoArray)
		{
			// The list is filled in place: pages and trailers are appended to what is already
			// there, which lets WriteLoop collect changes for both copies in one list.
			if (writeContentList == null)
			{
				writeContentList = new List<WriteContent>();
			}
			if (updateBankInfoArray == null)
			{
				return;
			}
			for (int i = 0; i < updateBankInfoArray.Length; ++i)
			{
				// The source and destination arrays are indexed in step with updateBankInfoArray;
				// a bank is skipped when either side is missing.
				BankInfo sbankInfo = sourceBankInfoArray[i];
				BankInfo dbankInfo=destBankInfoArray[i];
				bool hasChange = false;
				if (sbankInfo == null || dbankInfo==null)
				{
					continue;
				}
				// Compares and writes in 4-byte pages, so Content length must be a multiple of 4
				// or the j+3 access overruns.
				for (int j = 0; j < sbankInfo.Content.Length; j += 4)
				{
					//加速：
					//如果这里没有该为，需要写的时候，是按照page写的，这样可以加快写入速度。
					// dbankInfo.NeedWriteAll reprensent that content need write all , no do the Speed up action
                    if (!dbankInfo.NeedWriteAll && ((sbankInfo.Content[j] == dbankInfo.Content[j]) &&
						(sbankInfo.Content[j + 1] == dbankInfo.Content[j + 1]) &&
						(sbankInfo.Content[j + 2] == dbankInfo.Content[j + 2]) &&
						(sbankInfo.Content[j + 3] == dbankInfo.Content[j + 3])))
					{
						continue;
					}
					else
					{
						WriteContent wc = new WriteContent();
						// Each changed page goes to the same offset inside the destination copy's
						// address range.
						wc.Address = dbankInfo.Address + j;
						wc.Content = new byte[4];
						Array.Copy(sbankInfo.Content,j, wc.Content, 0, 4);
						//修改dest, 使其和源码保持同步
						Array.Copy(sbankInfo.Content, j, dbankInfo.Content, j, 4);
						writeContentList.Add(wc);
						hasChange = true;
					}
				}
				//增加一组，index和Crc
				if (hasChange)
				{
					//只有内容改变的时候才需要对index和CRC进行修改。
					UInt16 newIndex = (UInt16)(dbankInfo.Index+1);
					// The index skips 0xFFFF and 0 when it wraps: 5 becomes 6, but 0xFFFE becomes
					// 1. The index comparison in ReadBankInfor ignores the wrap, so after it the
					// other copy looks newer.
					if (dbankInfo.Index == 0xfffe)
					{
						newIndex = 0x01;
					}
					dbankInfo.Index = newIndex;
					// CrcResult is read after the Index is updated, so if the CRC covers the index
					// it reflects the new value.
					UInt16 crc = dbankInfo.CrcResult;
					WriteContent WcIndexAndCrc = new WriteContent();
					BankConfigure bankConfigure=GetBankConfigure(sbankInfo.BankNo);
					// The last 4 bytes of the bank hold Index and CRC, both big-endian. With Index
					// 0x0006 and CRC 0xABCD the page is 00 06 AB CD.
					WcIndexAndCrc.Address = dbankInfo.Address +bankConfigure.Length-4;
					WcIndexAndCrc.Content = new byte[4];
					WcIndexAndCrc.Content[0] =(byte)(newIndex >> 8);
					WcIndexAndCrc.Content[1] = (byte)newIndex;
					WcIndexAndCrc.Content[2] = (byte)(crc >> 8);
					WcIndexAndCrc.Content[3] = (byte)crc;
                    Console.WriteLine("CRC = " + crc.ToString("X"));
					writeContentList.Add(WcIndexAndCrc);
				}
			}
		}
		/// <summary>
		/// NoChange means no page differed, so WriteLoop never touched the tag.
		/// </summary>
		public enum WriteResult
		{
			OK,
			Fail,
			//不需要写
			NoChange
		}
		/// <summary>
		/// when not necessary , no write content
		/// </summary>
		/// <param name="messageDisplay"></param>
		/// <returns></returns>
		public WriteResult WriteLoop(Func<string, int, bool> messageDisplay)
		{
			// Pages and the trailer for the latest copy are queued before any page of the old
			// copy, so the tag writes follow that order.
			List<WriteContent> writeContentList = new List<WriteContent>();
			GetNeedWriteContent(writeContentList, updateBankInfoArray, latestBankInfoArray);
			GetNeedWriteContent(writeContentList, updateBankInfoArray, oldBankInfoArray);
			if (writeContentList.Count == 0)
			{
				return WriteResult.NoChange;
			}
			bool tryAgainOrCancel = true;
			while (true)
			{
				if (NFCRWHandle.CheckDriverConnect())
				{
						// messageDisplay returns false to cancel; a cancel at any prompt ends the
						// loop with Fail.
						tryAgainOrCancel = messageDisplay("Please place driver's antenna on the TouchingSetting...", 0);
					if (!tryAgainOrCancel)
					{
						break;//用户取消
					}
					if (NFCRWHandle.Inventory())
					{
						tryAgainOrCancel = messageDisplay("Starting Write Content...", 0);
						if (!tryAgainOrCancel)
						{
							break;//用户取消
						}
						string message = string.Empty;
						try
						{
							int count = 0;
							bool successWrite = false;
							int totalCount = writeContentList.Count;
							foreach(WriteContent wc  in writeContentList)
							{
								message = string.Empty;
								 // A single page that fails to write ends the whole write with
								 // Fail, without retrying that page.
								 successWrite = NFCRWHandle.WriteNFCData(ref message, wc.Content, wc.Address, 10);
								if (!successWrite)
								{
									break;
								}
								count++;
								// Progress is a whole percentage: after 3 of 12 pages it reports
								// 25.
								messageDisplay(null, count * 100 / totalCount);
							}
							if (successWrite)
							{
								return WriteResult.OK;
							}
							return WriteResult.Fail;

						}
						catch (Exception ex)
						{
							// An exception shows its message and loops back to the reader and tag
							// checks, then restarts the writes from the first page.
							messageDisplay(ex.Message, 0);
							continue;
						}
					}
				}
				else
				{
					tryAgainOrCancel = messageDisplay("Please check connection of NFC reader in PC", 0);
					if (!tryAgainOrCancel)
					{
						break;//用户取消
					}
				}
			}
			return WriteResult.Fail;
		}
		/// <summary>
		/// 目前暂不支持一个内容对应两个BANK的
		/// </summary>
		/// <param name="messageDisplay"></param>
		/// <param name="mute">意味着是用于校验的</param>
		/// <returns></returns>
		public bool ReadLoop(Func<string, int, bool> messageDisplay,bool mute=false)
		{
			// The result is true only when every bank was read, and false when the user cancelled
			// at a prompt.
			bool tryAgainOrCancel = false;
			int tryAgainTime = 0;
			while (true)
			{
				if (NFCRWHandle.CheckDriverConnect())
				{
					if (tryAgainTime == 0)
					{
						// The placement prompt is shown only before the first exception; later
						// retries pass null. In mute mode no text is shown and progress is 0
						// instead of -1.
						tryAgainOrCancel = messageDisplay(mute?null:"Please place driver's antenna on the TouchingSetting...", mute?0:-1);
					}
					else
					{
						tryAgainOrCancel = messageDisplay(null, mute ? 0 : -1);
					}
					if (!tryAgainOrCancel)
					{
						break;//用户取消
					}
					if (NFCRWHandle.Inventory())
					{
						tryAgainOrCancel = messageDisplay(mute?null:"Start Read Content...", mute ? 0 : -1);
						if (!tryAgainOrCancel)
						{
							break;//用户取消
						}
						string message = string.Empty;
						try
						{
							int count = 0;
							int totalCount=CwHandle.BankConfigureArray.Count;
							foreach (BankConfigure bankConfigure in CwHandle.BankConfigureArray)
							{
								message = string.Empty;
								// count is both the number of banks read and the array slot, so
								// banks fill the arrays in configuration order.
								if(!ReadBankInfor(bankConfigure,count,ref message))
								{
									break;
								}
								count++;
								messageDisplay(null, mute ? 0 :(count * 100 / totalCount));
							}
							// A read that returns false ends this pass early and the whole read
							// restarts from the first bank; this path does not increase
							// tryAgainTime, so it repeats until it succeeds or the user cancels.
							if (CwHandle.BankConfigureArray.Count != count)
							{
								continue;
							}
							messageDisplay(null, mute ? 0 : -1);
							break;
						}
						catch (Exception ex)
						{
							// After 21 retried exceptions the 22nd is rethrown. A reader
							// disconnect resets the count below.
							if (tryAgainTime > 20)
							{
								throw ex;
							}
							else
							{
								tryAgainTime++;
								continue;
							}
						}
					}
				}
				else
				{
					tryAgainTime = 0;
					tryAgainOrCancel = messageDisplay(" Please check connection of NFC reader in PC", 0);
					if (!tryAgainOrCancel)
					{
						break;//用户取消
					}
				}
			}
			return tryAgainOrCancel;
		}
		public HandleRWContent GetHandleRWContent(string name)
		{
			// Returns the first entry whose name matches exactly, or null when there is none,
			// unlike the lookups above, which throw.
			foreach (HandleRWContent handleRWContent in CwHandle.WriteReadArray)
			{
				if (handleRWContent.Name.Equals(name))
				{
					return handleRWContent;
				}
			}
			return null;
		}
		/// <summary>
		/// 根据TouchingSetting的用户输入更新写数据
		/// </summary>
		/// <param name="cw"></param>
		public void UpdateWriteContent(ConfigureReadWrite cw)
		{
			// The new configuration replaces CwHandle before the null check, so passing null
			// leaves this object with no configuration.
			CwHandle = cw;
			if (CwHandle == null)
			{
				return;
			}
			if (CwHandle.WriteReadArray == null)
			{
				return;
			}
			if (updateDataPreHanldeFunc != null)
			{
				// The callback runs before the loop, so it can change the entry values that are
				// about to be written.
				updateDataPreHanldeFunc(this,CwHandle );
			}
			foreach (HandleRWContent content in CwHandle.WriteReadArray)
			{
				// Read-only entries are never written, whatever their Value holds.
				if (content.ReadOnly)
				{
					continue;
				}
				// The type name is matched ignoring case. A "boolean" is stored as a single byte,
				// and an unknown type is skipped without any error.
				switch (content.Type.ToLower())
				{
					case "byte":
					case "boolean":
						WriteByteValue(content.BankNo, content.Value, content.Address);
						break;
					case "ushort":
						WriteUInt16Value(content.BankNo, content.Value, content.Address);
						break;
					case "short":
						WriteInt16Value(content.BankNo, content.Value, content.Address);
						break;
					case "int":
						WriteIntValue(content.BankNo, content.Value, content.Address);
						break;
					case "uint":
						WriteUIntValue(content.BankNo, content.Value, content.Address);
						break;
					case "string":
						// Strings use the entry's configured Length as their field size.
						WriteStringValue(content.BankNo, content.Value, content.Address, content.Length);
						break;
					case "byte array":
						WriteByteArray(content.BankNo,content.Value, content.Address);
						break;
				}
			}
		}
		/// <summary>
		/// 根据TouchingSetting的用户输入更新写数据
		/// </summary>
		public void UpdateWriteContent()
		{
			// Same as the overload above, but it reuses the current configuration and changes only
			// the editable bank copies.
			if (CwHandle == null)
			{
				return;
			}
			if (CwHandle.WriteReadArray == null)
			{
				return;
			}
			if (updateDataPreHanldeFunc != null)
			{
				updateDataPreHanldeFunc(this, CwHandle);
			}
			foreach (HandleRWContent content in CwHandle.WriteReadArray)
			{
				if (content.ReadOnly)
				{
					continue;
				}
				switch (content.Type.ToLower())
				{
					case "byte":
					case "boolean":
						WriteByteValue(content.BankNo, content.Value, content.Address);
						break;
					case "ushort":
						WriteUInt16Value(content.BankNo, content.Value, content.Address);
						break;
					case "short":
						WriteInt16Value(content.BankNo, content.Value, content.Address);
						break;
					case "int":
						WriteIntValue(content.BankNo, content.Value, content.Address);
						break;
					case "uint":
						WriteUIntValue(content.BankNo, content.Value, content.Address);
						break;
					case "string":
						WriteStringValue(content.BankNo, content.Value, content.Address, content.Length);
						break;
					case "byte array":
						WriteByteArray(content.BankNo, content.Value, content.Address);
						break;
				}
			}
		}
	}
}
