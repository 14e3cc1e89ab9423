using System.Net.Http.Json;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.TokenRetriever.App.Application.Commands.TryRegisterUserAndGetHisTokenLight;
using PublisherBackend.TokenRetriever.Contracts;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.LandJalvevoUser;

/// <summary>
/// Команда для получения и регистрации пользователя от JALVEVO
/// </summary>
internal record Command(Guid PublisherId, string EncryptedQuery, Command.LandingOptions LandTo, Dictionary<string, string> QueryParamsDictionary) : IRequest<Command.ResultElement>
{
    /// <summary>
    /// Selects which configured redirect URL the handler uses; any other value falls back to the
    /// Scans URL.
    /// </summary>
    public enum LandingOptions
    {
        QrScanner,
        Scans
    }

    /// <summary>
    /// Результат выполнения команды
    /// </summary>
    public class ResultElement
    {
        /// <summary>
        /// Признак успешного завершения команды
        /// </summary>
        public bool IsSuccess { get; private set; }

        /// <summary>
        /// Ссылка для перенаправления в случае успешной регистрации (или если такой пользователь уже зарегистрирован)
        /// </summary>
        public Uri Uri { get; private set; }
        
        public string Error { get; private set; }
            
        /// <summary>
        /// Always clears IsSuccess but leaves Uri untouched, and returns the same instance so it
        /// can be chained onto construction.
        /// </summary>
        public ResultElement SetError(string error)
        {
            IsSuccess = false;
            Error = error;
            return this;
        }

        public ResultElement(Uri uri)
        {
            IsSuccess = true;
            Uri = uri;
        }
        
        /// <summary>
        /// Leaves IsSuccess false and Uri and Error null until SetError is called.
        /// </summary>
        public ResultElement()
        {
        }
    }
}
