/*
 * Pairs an operation kind with a Bits job id and round-trips the pair through text such as
 * "FetchIndex|<guid>". The guid is written in hyphenated "d" form.
 */
using System;

namespace PhotoDownloader
{
	enum OperationType
	{
		FetchIndex,
		FetchPhotos
	}

	class Operation
	{
		public Operation(OperationType opType, Bits.GUID jobId)
		{
			this.opType = opType;
			this.jobId = jobId;
		}

		/// <summary>
		/// Null input gives null. A string with no bar or with an unknown kind throws from split[1]
		/// or Enum.Parse.
		/// </summary>
		public static Operation FromString(string s)
		{
			if (s == null)
				return null;
			string[] split = s.Split('|');
			OperationType opType = (OperationType)Enum.Parse(typeof(OperationType), split[0]);
			Bits.GUID jobId = BitsUtil.GuidToGUID(new Guid(split[1]));
			return new Operation(opType, jobId);
		}

		public override string ToString()
		{
			return opType.ToString() + "|" + BitsUtil.GUIDToGuid(jobId).ToString("d");
		}

		public readonly OperationType opType;
		public readonly Bits.GUID jobId;
	}
}
