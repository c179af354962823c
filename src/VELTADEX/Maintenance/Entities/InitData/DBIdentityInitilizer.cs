/*
 * Brings the database to its current schema and seeds identity data on start-up. Initialize
 * migrates first, then creates the roles and the admin account only when the user table is empty.
 * In development it also adds test users, creating a technician record for each one in the
 * Technician role. Each step looks up what exists before creating it, so a run on an already
 * seeded database adds no duplicates. The passed provider must supply the context, the identity
 * managers and TechnicianService.
 */
using VELTADEX.Maintenance.API.Model;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Identity;
using VELTADEX.Maintenance.API.Services;

namespace VELTADEX.Maintenance.Entities.InitData
{
    public static class DBIdentityInitilizer
    {
        public static async Task Initialize(IServiceProvider serviceProvider, IHostingEnvironment env)
        {
            var context = serviceProvider.GetRequiredService<VELTADEXMaintenanceDbContext>();

            // Any failure is written to the console and stops the start-up, so the program never
            // runs with a missing schema or identity data.
            try
            {
                // Migration must run before the Users query, which needs the identity tables to
                // exist.
                InitializeContext(context, env);

                // Roles are created only on this branch, so adding a name to the role list has no
                // effect on a database that already holds users.
                if (context.Users.Count() == 0)
                {
                    await CreateRolesAndAdminUser(serviceProvider);
                }

                if (env.IsDevelopment())
                {
                    await CreateUsers(serviceProvider);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Rethrowing keeps the host from starting after a failed seed; only the message,
                // not the stack trace, goes to the console.
                throw;
            }
        }

        #region Fields

        /// <summary>
        /// One shared initial password for the admin and every test account.
        /// </summary>
        const string PASSWORDINIT = "<initial-password>";

        #endregion Fields

        private static void InitializeContext(VELTADEXMaintenanceDbContext context, IHostingEnvironment env)
        {
            // Applies pending EF Core migrations, creating the database if it does not exist.
            context.Database.Migrate();
        }

        private class User
        {
            public string Name;

            public string Email;

            public string Role;

            public decimal Rate;

            public int Type;
        }

        private static IEnumerable<User> GetTestUsers()
        {
            yield return new User() { Name = "Test Manager", Email = "manager@mail.example", Role = "Manager", Rate = 99.95m, Type = (int)TecnicianType.Normal };
            yield return new User() { Name = "António Electricista", Email = "electricist@technicians.example", Role = "Technician", Rate = 4.78m, Type = (int)TecnicianType.Normal };
            yield return new User() { Name = "Zé Trolha", Email = "trolh@technicians.example", Role = "Technician", Rate = 10m, Type = (int)TecnicianType.Outsourcing };
            yield return new User() { Name = "Manel Carpinteiro", Email = "carpinteir@technicians.example", Role = "Technician", Rate = 11m, Type = (int)TecnicianType.Outsourcing };
        }

        private static async Task CreateUsers(IServiceProvider serviceProvider)
        {
            var users = GetTestUsers();
            // For a Technician, the id returned by AddUserToRole links the new technician record
            // to the account. That id is null if the account could not be created.
            foreach (var user in users)
            {
                var userId = await AddUserToRole(serviceProvider, user.Name, user.Email, PASSWORDINIT, user.Role);

                if (string.Equals(user.Role, "Technician"))
                {
                    await CreateTechnician(serviceProvider, new Technician() { Name = user.Name, Rate = user.Rate, Type = user.Type, ApplicationUserId = userId });
                }
            }
        }

        private static async Task CreateRolesAndAdminUser(IServiceProvider serviceProvider)
        {
            //adding customs roles
            string[] roleNames = { "Admin", "Manager", "Technician" };
            foreach (var roleName in roleNames)
            {
                await CreateRole(serviceProvider, roleName);
            }

            // creating Admin user
            await AddUserToRole(serviceProvider, "Admin", "admin@mail.example", PASSWORDINIT, "Admin");
        }

        //here you create a role if does not exists
        private static async Task CreateRole(IServiceProvider serviceProvider, string roleName)
        {
            var roleManager = serviceProvider.GetRequiredService<RoleManager<IdentityRole>>();

            if (!await roleManager.RoleExistsAsync(roleName))
            {
                await roleManager.CreateAsync(new IdentityRole(roleName));
            }
        }

        /// <summary>
        /// Finds the account by email and creates it when absent, then adds it to the role and
        /// returns its id, or null when creation failed. A creation failure is only printed, not
        /// thrown.
        /// </summary>
        private static async Task<string> AddUserToRole(IServiceProvider serviceProvider, string userName, string userEmail, string userPwd, string roleName)
        {
            var userManager = serviceProvider.GetRequiredService<UserManager<ApplicationUser>>();

            var appUser = await userManager.FindByEmailAsync(userEmail);

            // If !user, Create new user.
            if (appUser == null)
            {
                var newAppUser = new ApplicationUser()
                {
                    UserName = userName,
                    NormalizedUserName = userName,
                    Email = userEmail,
                    NormalizedEmail = userEmail,
                    EmailConfirmed = true,
                    LockoutEnabled = false,
                    SecurityStamp = Guid.NewGuid().ToString()
                };

                var result = await userManager.CreateAsync(newAppUser, userPwd);
                if (result.Succeeded)
                {
                    appUser = newAppUser;
                }
                else
                {
                    Console.WriteLine($"Unable to create user {userName}: {string.Join(" ", result.Errors.Select(x => x.Description))}");
                }
            }

            //..and here is adding that user to the specified role
            if (appUser != null && !string.IsNullOrEmpty(roleName))
            {
                // The result is not checked, so a repeat run for a user already in the role does
                // not stop seeding.
                await userManager.AddToRoleAsync(appUser, roleName);
            }

            return appUser?.Id;
        }

        private static async Task CreateTechnician(IServiceProvider serviceProvider, Technician tec)
        {
            var service = serviceProvider.GetRequiredService<TechnicianService>();

            // Existence is judged by the linked account id, which gives one technician record per
            // account.
            var item = service.List().FirstOrDefault(x => x.ApplicationUserId == tec.ApplicationUserId);

            if (item == null)
            {
                await service.CreateAsync(tec);
            }
        }
    }
}
