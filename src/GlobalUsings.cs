global using Core.Storage.Extensions;
global using MediatR;
