/*
 * Supplies fixed seed records: maintenance statuses and priorities, two OpenID Connect client
 * registrations, and sample interventions that carry a given owner. Each method builds a new list
 * of new objects on every call, so a caller can change or keep the results without affecting later
 * calls. Options values are JSON text held as plain strings, holding a role for statuses and a
 * color for priorities.
 */
using System;
using System.Collections.Generic;
using VELTADEX.Maintenance.API.Model;
using Microsoft.Extensions.Configuration;
using OpenIddict.Abstractions;
using OpenIddict.Core;

namespace VELTADEX.Maintenance.API
{
    public static class SeedData
    {
        /// <summary>
        /// Statuses come back in the listed order. Four of them carry an Options role of Admin, and
        /// the other four have no Options set.
        /// </summary>
        public static IEnumerable<MaintenanceStatusModel> GetStatuses(IConfigurationRoot config)
        {
            return new List<MaintenanceStatusModel>
            {
                new MaintenanceStatusModel
                {
                    // Options is JSON inside a C# string, so its quotes are escaped and the text
                    // is not checked when it is built.
                    Name = "Recebido",
                    Options = "{ \"role\": \"Admin\"}"
                },
                new MaintenanceStatusModel
                {
                    Name = "Atribuido"
                },
                new MaintenanceStatusModel
                {
                    Name = "Iniciado"
                },
                new MaintenanceStatusModel
                {
                    Name = "Suspenso"
                },
                new MaintenanceStatusModel
                {
                    Name = "Finalizado"
                },
                new MaintenanceStatusModel
                {
                    Name = "Autorizado Pagamento",
                    Options = "{ \"role\": \"Admin\"}"
                },
                new MaintenanceStatusModel
                {
                    Name = "Pago",
                    Options = "{ \"role\": \"Admin\"}"
                },
                new MaintenanceStatusModel
                {
                    Name = "Pagamento Aceite",
                    Options = "{ \"role\": \"Admin\"}"
                },
            };
        }

        /// <summary>
        /// Returns five priorities in the listed order, each with a color name in its Options JSON.
        /// </summary>
        public static IEnumerable<MaintenancePriorityModel> GetPriorities(IConfigurationRoot config)
        {
            return new List<MaintenancePriorityModel>
            {
                new MaintenancePriorityModel
                {
                    Name = "Muito Baixa",
                    Options = "{ \"color\": \"green\"}"
                },
                new MaintenancePriorityModel
                {
                    Name = "Baixa",
                    Options = "{ \"color\": \"blue\"}"
                },
                new MaintenancePriorityModel
                {
                    Name = "Normal",
                    Options = "{ \"color\": \"yellow\"}"
                },
                new MaintenancePriorityModel
                {
                    Name = "Alta",
                    Options = "{ \"color\": \"orange\"}"
                },
                new MaintenancePriorityModel
                {
                    Name = "Urgente",
                    Options = "{ \"color\": \"red\"}"
                },
            };
        }

        /// <summary>
        /// Both clients share the same redirect targets, built by appending a path to the
        /// Data:AuthorizationUrl setting. A trailing slash in that setting yields a doubled slash,
        /// and the Uri constructor throws if the joined text is not an absolute URI.
        /// </summary>
        public static IEnumerable<OpenIddictApplicationDescriptor> GetOidcClients(IConfigurationRoot config)
        {
            return new List<OpenIddictApplicationDescriptor> {
                new OpenIddictApplicationDescriptor {
                    // The secret and redirect URIs registered here must match what the client
                    // application sends at sign-in and sign-out.
                    ClientId = "admin",
                    ClientSecret = "<admin-client-secret>",
                    DisplayName = "VELTADEX",
                    PostLogoutRedirectUris = { new Uri(config["Data:AuthorizationUrl"] + "/signout-callback-oidc") },
                    RedirectUris = { new Uri(config["Data:AuthorizationUrl"] + "/signin-oidc") }
                },
                new OpenIddictApplicationDescriptor {
                    ClientId = "technicians",
                    ClientSecret = "<technicians-client-secret>",
                    DisplayName = "Portal de Técnicos Sollatia",
                    PostLogoutRedirectUris = { new Uri(config["Data:AuthorizationUrl"] + "/signout-callback-oidc") },
                    RedirectUris = { new Uri(config["Data:AuthorizationUrl"] + "/signin-oidc") }
                }
            };
        }

        /// <summary>
        /// Every intervention gets owner as CreatedBy and the local current time from DateTime.Now,
        /// so repeated calls give different timestamps.
        /// </summary>
        public static IEnumerable<InterventionModel> GetInterventions(IConfigurationRoot config, string owner)
        {
            return new List<InterventionModel>
            {
                new InterventionModel
                {
                    // Status, priority and technician are set by fixed numeric id rather than by
                    // object, so these values only mean something if records with those ids exist
                    // where the interventions are stored. The third item has no technician or
                    // rate.
                    CommonholdId = "005",
                    CreatedBy = owner,
                    CreatedOn = DateTime.Now,
                    InitialObservations = "teste1",
                    PriorityId = 2,
                    StatusId = 2,
                    TechnicianId = 1,
                    TechnicianRate = 4.78m
                },
                new InterventionModel
                {
                    CommonholdId = "06",
                    CreatedBy = owner,
                    CreatedOn = DateTime.Now,
                    InitialObservations = "teste2",
                    PriorityId = 3,
                    StatusId = 6,
                    TechnicianId = 1,
                    TechnicianRate = 4.78m
                },
                new InterventionModel
                {
                    CommonholdId = "22",
                    CreatedBy = owner,
                    CreatedOn = DateTime.Now,
                    InitialObservations = "teste3",
                    PriorityId = 1,
                    StatusId = 1
                },
                new InterventionModel
                {
                    CommonholdId = "39",
                    CreatedBy = owner,
                    CreatedOn = DateTime.Now,
                    InitialObservations = "teste4",
                    PriorityId = 1,
                    StatusId = 2,
                    TechnicianId = 1,
                    TechnicianRate = 4.78m
                }
            };
        }
    }
}
