/*
 * Defines the EF Core session for the maintenance API. It combines the ASP.NET Core Identity
 * schema for ApplicationUser with one set per maintenance model. The models' attributes and
 * navigations supply keys, column types and relationships, with no extra configuration in
 * OnModelCreating.
 */
using VELTADEX.Maintenance.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace VELTADEX.Maintenance.API.Model
{
    public class VELTADEXMaintenanceDbContext : IdentityDbContext<ApplicationUser>
    {
        /// <summary>
        /// Takes typed options so the context can be registered with AddDbContext and get its
        /// provider and connection there.
        /// </summary>
        public VELTADEXMaintenanceDbContext(DbContextOptions<VELTADEXMaintenanceDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Maps the same entity type as the inherited Users set, so both query one table.
        /// </summary>
        public DbSet<ApplicationUser> ApplicationUsers { get; set; }
        public DbSet<InterventionModel> Interventions { get; set; }
        public DbSet<InterventionReportModel> InterventionReports { get; set; }
        public DbSet<InterventionMaterialModel> InterventionMaterials { get; set; }
        public DbSet<InterventionUnlistedMaterialModel> InterventionUnlistedMaterials { get; set; }
        public DbSet<InterventionAdjustmentMaterialModel> InterventionAdjustmentMaterials { get; set; }
        public DbSet<InterventionExternalReportModel> InterventionExternalReports { get; set; }
        public DbSet<InterventionExternalMaterialModel> InterventionExternalMaterials { get; set; }
        public DbSet<InterventionExternalServiceModel> InterventionExternalServices { get; set; }
        public DbSet<MaintenancePriorityModel> MaintenancePriorities { get; set; }
        public DbSet<MaintenanceStatusModel> MaintenanceStatuses { get; set; }
        public DbSet<MaterialModel> Materials { get; set; }
        public DbSet<TechnicianModel> Technicians { get; set; }
        public DbSet<CommonholdModel> Commonholds { get; set; }
        public DbSet<ManagerModel> Managers { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // This call configures the Identity tables' keys and relations, and without it the
            // model fails to build.
            base.OnModelCreating(modelBuilder);
        }
    }
}
