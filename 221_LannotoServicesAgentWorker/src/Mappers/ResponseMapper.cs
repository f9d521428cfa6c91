/*
 * Declares ResponseMapper as a class with no members.
 */
using System.Net.Http;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public class ResponseMapper
    {
    }

   
}
