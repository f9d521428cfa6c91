/*
 * Three possible outcomes for a file, successful, skipped or error, declared as a data contract
 * enum.
 */
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	[DataContract]
	public enum FileBriefStatus
	{
		Successful,
		Skipped,
		Error,
	}
}
