/*
 * Defines the request and reply messages of a kill-list service, each written to and read from a
 * binary stream through ITransmission. Every class's Send writes its fields in a fixed order, and
 * its Receive must read them back in exactly that order, because nothing on the wire marks a
 * field. GetCheckSum folds the same fields into a ushort through MessageTransmission, so both ends
 * can compare the value after a transfer. Block lists travel as a 32-bit count followed by 28
 * bytes per block: a 16-byte checksum, a 32-bit file id and a 64-bit offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service.KillList
{
	/// <summary>
	/// Reply to a block query. The wire order is NextStartIndex, ErrorMessage, the count, then the
	/// blocks. With 3 blocks, the data after the string is 4 + 3 × 28 = 88 bytes.
	/// </summary>
	public class GetBlocksResponse : ITransmission
	{
		public string ErrorMessage = "";
		public long NextStartIndex;
		/// <summary>
		/// Receive adds to this list and does not clear it, so reading into an instance that
		/// already holds blocks keeps the old ones.
		/// </summary>
		public IList<KillBlock> Blocks { get; set; } = new List<KillBlock>();

		public void Send(BinaryWriter writer)
		{
			writer.Write(NextStartIndex);
			writer.Write(ErrorMessage);
			writer.Write(Blocks.Count);
			foreach (var block in Blocks)
			{
				// Writing a byte array puts the raw bytes with no length prefix. Receive reads
				// exactly 16, so every PlaintextChecksum must be 16 bytes long, or later fields
				// shift.
				writer.Write(block.PlaintextChecksum);
				writer.Write(block.RawDataFileId);
				writer.Write(block.RawDataFileOffset);
			}
		}

		public void Receive(BinaryReader reader)
		{
			NextStartIndex = reader.ReadInt64();
			ErrorMessage = reader.ReadString();
			var count = reader.ReadInt32();
			for (var i = 0; i < count; i++)
			{
				var checksum = reader.ReadBytes(16);
				var rdfId = reader.ReadInt32();
				var offset = reader.ReadInt64();
				Blocks.Add(new KillBlock(rdfId, offset, checksum));
			}
		}

		/// <summary>
		/// Hashes the concatenated block checksums together with the file ids, and hashes the
		/// offsets separately. For 2 blocks that is 32 checksum bytes plus a 2-long id array, and
		/// then a 2-long offset array. The two results are combined with the UTF-8 error text and
		/// NextStartIndex.
		/// </summary>
		public ushort GetCheckSum()
		{
			var checksumHash = MessageTransmission.GetHashAsLong(
				Blocks.SelectMany(block => block.PlaintextChecksum)
					.ToArray(),
				Blocks.Select<KillBlock, long>(block => block.RawDataFileId).ToArray()
			);

			var offsetHash = MessageTransmission.GetHashAsLong(null, Blocks.Select(block => block.RawDataFileOffset).ToArray());

			return MessageTransmission.GetHash(Encoding.UTF8.GetBytes(ErrorMessage), NextStartIndex, checksumHash,
				offsetHash);
		}
	}

	/// <summary>
	/// Asks for kill blocks of one raw data file, paged by StartIndex and BatchSize. It is three
	/// fixed-size fields, 4 + 8 + 8 = 20 bytes on the wire.
	/// </summary>
	public class GetBlocksToKillForRdfTransmission : ITransmission
	{
		public int RdfId;
		public long StartIndex;
		public long BatchSize;

		public void Send(BinaryWriter writer)
		{
			writer.Write(RdfId);
			writer.Write(StartIndex);
			writer.Write(BatchSize);
		}

		public void Receive(BinaryReader reader)
		{
			RdfId = reader.ReadInt32();
			StartIndex = reader.ReadInt64();
			BatchSize = reader.ReadInt64();
		}

		public ushort GetCheckSum()
		{
			return MessageTransmission.GetHash(null, RdfId, StartIndex, BatchSize);
		}
	}

	/// <summary>
	/// Paged block query bounded by a sequence-number range. It is four 64-bit fields, 32 bytes,
	/// hashed in the same order they are sent.
	/// </summary>
	public class GetBlocksTransmission : ITransmission
	{
		public long MaxSequenceNo;
		public long StartSequenceNo;
		public long StartIndex;
		public long BatchSize;

		public void Send(BinaryWriter writer)
		{
			writer.Write(MaxSequenceNo);
			writer.Write(StartSequenceNo);
			writer.Write(StartIndex);
			writer.Write(BatchSize);
		}

		public void Receive(BinaryReader reader)
		{
			MaxSequenceNo = reader.ReadInt64();
			StartSequenceNo = reader.ReadInt64();
			StartIndex = reader.ReadInt64();
			BatchSize = reader.ReadInt64();
		}

		public ushort GetCheckSum()
		{
			return MessageTransmission.GetHash(null, MaxSequenceNo, StartSequenceNo, StartIndex, BatchSize);
		}
	}

	public class SaveKillListResponse : ITransmission
	{
		public string ErrorMessage = "";

		public void Send(BinaryWriter writer)
		{
			writer.Write(ErrorMessage);
		}

		public void Receive(BinaryReader reader)
		{
			ErrorMessage = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			return MessageTransmission.GetHash(Encoding.UTF8.GetBytes(ErrorMessage));
		}
	}

	/// <summary>
	/// The flag is written as one byte before the error text.
	/// </summary>
	public class KillListSizeExceededResponse : ITransmission
	{
		public bool CappingExceeded;
		public string ErrorMessage = "";

		public void Send(BinaryWriter writer)
		{
			writer.Write(CappingExceeded);
			writer.Write(ErrorMessage);
		}

		public void Receive(BinaryReader reader)
		{
			CappingExceeded = reader.ReadBoolean();
			ErrorMessage = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			// Convert.ToInt64 turns the flag into 1 or 0 so it can join the numeric hash inputs.
			return MessageTransmission.GetHash(Encoding.UTF8.GetBytes(ErrorMessage), Convert.ToInt64(CappingExceeded));
		}
	}

	/// <summary>
	/// The wire order is Current, Previous, then ErrorMessage, which differs from the order the
	/// fields are declared in. Only the Send/Receive order matters.
	/// </summary>
	public class GetSequenceNoResponse : ITransmission
	{
		public long CurrentSequenceNo;
		public string ErrorMessage = "";
		public long PreviousSequenceNo;

		public void Send(BinaryWriter writer)
		{
			writer.Write(CurrentSequenceNo);
			writer.Write(PreviousSequenceNo);
			writer.Write(ErrorMessage);
		}

		public void Receive(BinaryReader reader)
		{
			CurrentSequenceNo = reader.ReadInt64();
			PreviousSequenceNo = reader.ReadInt64();
			ErrorMessage = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			return MessageTransmission.GetHash(Encoding.UTF8.GetBytes(ErrorMessage), CurrentSequenceNo,
				PreviousSequenceNo);
		}
	}

	/// <summary>
	/// Carries no fields, so it writes and reads zero bytes.
	/// </summary>
	public class SaveKillListTransmission : ITransmission
	{
		public void Send(BinaryWriter writer)
		{
		}

		public void Receive(BinaryReader reader)
		{
		}

		public ushort GetCheckSum()
		{
			// A fixed value, because there is no data to hash.
			return ushort.MaxValue;
		}
	}

	/// <summary>
	/// Empty like SaveKillListTransmission: no bytes and a constant checksum.
	/// </summary>
	public class KillListSizeExceededTransmission : ITransmission
	{
		public void Send(BinaryWriter writer)
		{
		}

		public void Receive(BinaryReader reader)
		{
		}

		public ushort GetCheckSum()
		{
			return ushort.MaxValue;
		}
	}

	/// <summary>
	/// ClusterId and VmId start as null. BinaryWriter.Write and Encoding.UTF8.GetBytes throw on a
	/// null string, so both must be set before Send or GetCheckSum.
	/// </summary>
	public class GetSequenceNoTransmission : ITransmission
	{
		public string ClusterId;
		public string VmId;

		public void Send(BinaryWriter writer)
		{
			writer.Write(ClusterId);
			writer.Write(VmId);
		}

		public void Receive(BinaryReader reader)
		{
			ClusterId = reader.ReadString();
			VmId = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			var clusterBytes = Encoding.UTF8.GetBytes(ClusterId);
			var vmBytes = Encoding.UTF8.GetBytes(VmId);

			// Chained hash: the ushort from the cluster bytes is passed as a numeric input
			// alongside the VM bytes, so both ids affect the result.
			var vmChecksum = MessageTransmission.GetHash(clusterBytes);
			return MessageTransmission.GetHash(vmBytes, vmChecksum);
		}
	}

	public class GetActiveVmsResponse : ITransmission
	{
		public string ErrorMessage = "";

		/// <summary>
		/// Each pair holds a cluster id in Item1 and a VM id in Item2, matching the read order in
		/// Receive.
		/// </summary>
		public IList<LannotoTuple<string, string>> ActiveVms = new List<LannotoTuple<string, string>>();

		public void Send(BinaryWriter writer)
		{
			writer.Write(ActiveVms.Count);
			foreach (var activeVm in ActiveVms)
			{
				writer.Write(activeVm.Item1);
				writer.Write(activeVm.Item2);
			}

			// Unlike GetBlocksResponse, the error text comes after the list here.
			writer.Write(ErrorMessage);
		}

		public void Receive(BinaryReader reader)
		{
			var count = reader.ReadInt32();
			for (var i = 0; i < count; i++)
			{
				var clusterId = reader.ReadString();
				var vmId = reader.ReadString();
				ActiveVms.Add(new LannotoTuple<string, string>(clusterId, vmId));
			}

			ErrorMessage = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			// Each pair is reduced to a ushort by the private GetHash and stored widened to long.
			// Two VMs give a 2-element array.
			var activeVmsHashes = new long[ActiveVms.Count];
			for (var i = 0; i < activeVmsHashes.Length; i++)
			{
				activeVmsHashes[i] = GetHash(ActiveVms[i]);
			}

			// Sizes the buffer with GetByteCount first, because UTF-8 may need more bytes than the
			// string has characters. For example, "é" is 1 character but 2 bytes.
			var errorMessageBytes = new byte[Encoding.UTF8.GetByteCount(ErrorMessage)];
			Encoding.UTF8.GetBytes(ErrorMessage, 0, ErrorMessage.Length, errorMessageBytes, 0);

			return MessageTransmission.GetHash(errorMessageBytes, activeVmsHashes);
		}

		/// <summary>
		/// Hashes cluster and VM ids separately, then combines the two ushorts as numbers.
		/// </summary>
		private ushort GetHash(LannotoTuple<string, string> input)
		{
			var clusterId = input.Item1;
			var vmId = input.Item2;
			var clusterHash = MessageTransmission.GetHash(Encoding.UTF8.GetBytes(clusterId));
			var vmHash = MessageTransmission.GetHash(Encoding.UTF8.GetBytes(vmId));
			return MessageTransmission.GetHash(null, clusterHash, vmHash);
		}
	}

	public class GetActiveVmsTransmission : ITransmission
	{
		/// <summary>
		/// Sent as its raw tick count, so it survives the round trip exactly, including negative
		/// spans.
		/// </summary>
		public TimeSpan ActiveSince;

		public void Send(BinaryWriter writer)
		{
			writer.Write(ActiveSince.Ticks);
		}

		public void Receive(BinaryReader reader)
		{
			ActiveSince = TimeSpan.FromTicks(reader.ReadInt64());
		}

		public ushort GetCheckSum()
		{
			return MessageTransmission.GetHash(null, ActiveSince.Ticks);
		}
	}

	public class PutFullListResponse : ITransmission
	{
		public string ErrorMessage = "";

		public void Send(BinaryWriter writer)
		{
			writer.Write(ErrorMessage);
		}

		public void Receive(BinaryReader reader)
		{
			ErrorMessage = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			return MessageTransmission.GetHash(
				Encoding.UTF8.GetBytes(ErrorMessage)
			);
		}
	}

	/// <summary>
	/// Block list with no header: a count followed by 28 bytes per block. Its checksum matches
	/// GetBlocksResponse's block part, without the error text and index.
	/// </summary>
	public class PutFullListTransmission : ITransmission
	{
		public IList<KillBlock> Blocks { get; set; } = new List<KillBlock>();

		public void Send(BinaryWriter writer)
		{
			writer.Write(Blocks.Count);
			foreach (var kl in Blocks)
			{
				writer.Write(kl.PlaintextChecksum);
				writer.Write(kl.RawDataFileId);
				writer.Write(kl.RawDataFileOffset);
			}
		}

		/// <summary>
		/// Appends to Blocks, so a fresh instance is needed for each message.
		/// </summary>
		public void Receive(BinaryReader reader)
		{
			var count = reader.ReadInt32();
			for (var i = 0; i < count; i++)
			{
				var checksum = reader.ReadBytes(16);
				var rdfId = reader.ReadInt32();
				var offset = reader.ReadInt64();
				Blocks.Add(new KillBlock(rdfId, offset, checksum));
			}
		}

		public ushort GetCheckSum()
		{
			var checksumHash = MessageTransmission.GetHashAsLong(
				Blocks.SelectMany(block => block.PlaintextChecksum)
					.ToArray(),
				Blocks.Select<KillBlock, long>(block => block.RawDataFileId).ToArray()
			);

			var offsetHash = MessageTransmission.GetHashAsLong(null, Blocks.Select(block => block.RawDataFileOffset).ToArray());

			return MessageTransmission.GetHash(null, checksumHash, offsetHash);
		}
	}

	public class RemoveKillBlocksResponse : ITransmission
	{
		public string ErrorMessage = "";

		public void Send(BinaryWriter writer)
		{
			writer.Write(ErrorMessage);
		}

		public void Receive(BinaryReader reader)
		{
			ErrorMessage = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			return MessageTransmission.GetHash(
				Encoding.UTF8.GetBytes(ErrorMessage)
			);
		}
	}

	/// <summary>
	/// Same wire layout and checksum as PutFullListTransmission. The two differ only in their type.
	/// </summary>
	public class RemoveKillBlocksTransmission : ITransmission
	{
		public IList<KillBlock> Blocks { get; set; } = new List<KillBlock>();

		public void Send(BinaryWriter writer)
		{
			writer.Write(Blocks.Count);
			foreach (var kl in Blocks)
			{
				writer.Write(kl.PlaintextChecksum);
				writer.Write(kl.RawDataFileId);
				writer.Write(kl.RawDataFileOffset);
			}
		}

		public void Receive(BinaryReader reader)
		{
			var count = reader.ReadInt32();
			for (var i = 0; i < count; i++)
			{
				var checksum = reader.ReadBytes(16);
				var rdfId = reader.ReadInt32();
				var offset = reader.ReadInt64();
				Blocks.Add(new KillBlock(rdfId, offset, checksum));
			}
		}

		public ushort GetCheckSum()
		{
			var checksumHash = MessageTransmission.GetHashAsLong(
				Blocks.SelectMany(block => block.PlaintextChecksum)
					.ToArray(),
				Blocks.Select<KillBlock, long>(block => block.RawDataFileId).ToArray()
			);

			var offsetHash = MessageTransmission.GetHashAsLong(null, Blocks.Select(block => block.RawDataFileOffset).ToArray());

			return MessageTransmission.GetHash(null, checksumHash, offsetHash);
		}
	}

	public class RemoveVmSequenceNumberResponse : ITransmission
	{
		public string ErrorMessage = "";

		public void Send(BinaryWriter writer)
		{
			writer.Write(ErrorMessage);
		}

		public void Receive(BinaryReader reader)
		{
			ErrorMessage = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			return MessageTransmission.GetHash(Encoding.UTF8.GetBytes(ErrorMessage));
		}
	}

	public class UpdateVmSequenceNumberResponse : ITransmission
	{
		public string ErrorMessage = "";

		public void Send(BinaryWriter writer)
		{
			writer.Write(ErrorMessage);
		}

		public void Receive(BinaryReader reader)
		{
			ErrorMessage = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			return MessageTransmission.GetHash(Encoding.UTF8.GetBytes(ErrorMessage));
		}
	}

	/// <summary>
	/// Same fields, wire order and chained checksum as GetSequenceNoTransmission. Both strings must
	/// be non-null before use.
	/// </summary>
	public class RemoveVmSequenceNumberTransmission : ITransmission
	{
		public string ClusterId;
		public string VmId;

		public void Send(BinaryWriter writer)
		{
			writer.Write(ClusterId);
			writer.Write(VmId);
		}

		public void Receive(BinaryReader reader)
		{
			ClusterId = reader.ReadString();
			VmId = reader.ReadString();
		}

		public ushort GetCheckSum()
		{
			var clusterBytes = Encoding.UTF8.GetBytes(ClusterId);
			var vmBytes = Encoding.UTF8.GetBytes(VmId);

			var vmChecksum = MessageTransmission.GetHash(clusterBytes);
			return MessageTransmission.GetHash(vmBytes, vmChecksum);
		}
	}

	/// <summary>
	/// Adds SequenceNo after the two ids, written as 8 bytes after the two length-prefixed strings.
	/// </summary>
	public class UpdateVmSequenceNumberTransmission : ITransmission
	{
		public string ClusterId;
		public string VmId;
		public long SequenceNo;

		public void Send(BinaryWriter writer)
		{
			writer.Write(ClusterId);
			writer.Write(VmId);
			writer.Write(SequenceNo);
		}

		public void Receive(BinaryReader reader)
		{
			ClusterId = reader.ReadString();
			VmId = reader.ReadString();
			SequenceNo = reader.ReadInt64();
		}

		public ushort GetCheckSum()
		{
			// Packs the cluster bytes and then the VM bytes into one buffer, with the VM part
			// starting at clusterByteCount. With no separator, "ab"+"c" and "a"+"bc" both produce
			// the bytes "abc", so only SequenceNo tells them apart in the hash.
			var clusterByteCount = Encoding.UTF8.GetByteCount(ClusterId);
			var idBytes = new byte[clusterByteCount + Encoding.UTF8.GetByteCount(VmId)];
			Encoding.UTF8.GetBytes(ClusterId, 0, ClusterId.Length, idBytes, 0);
			Encoding.UTF8.GetBytes(VmId, 0, VmId.Length, idBytes, clusterByteCount);

			// Unlike the chained hash in RemoveVmSequenceNumberTransmission, both ids go in as one
			// byte input here, together with the sequence number.
			return MessageTransmission.GetHash(idBytes, SequenceNo);
		}
	}
}
