using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.RealTimeSection;
using HealthyPlusModel.TuningSection;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusModel
{
    /// <summary>
    /// The clinic database. Keys follow EF's conventions (<c>&lt;TypeName&gt;Id</c>); only what the
    /// conventions can't infer is configured in OnModelCreating.
    /// </summary>
    public class HealthyPlusContext : DbContext
    {
        public HealthyPlusContext(DbContextOptions<HealthyPlusContext> options) : base(options)
        {
        }

        // Clinic
        public DbSet<Clinic> Clinics { get; set; }
        public DbSet<ClinicBranch> ClinicBranches { get; set; }
        public DbSet<ClinicConfig> ClinicConfigs { get; set; }
        public DbSet<KashierConfig> KashierConfigs { get; set; }
        public DbSet<WarningRealTime> WarningRealTimes { get; set; }

        // Clinic users and their links
        public DbSet<ClinicUser> ClinicUsers { get; set; }
        public DbSet<ClinicUserClinicBranch> ClinicUserClinicBranchs { get; set; }
        public DbSet<ClinicUserClinicRoom> ClinicUserClinicRooms { get; set; }
        public DbSet<ClinicUserClinicLocker> ClinicUserClinicLockers { get; set; }
        public DbSet<ClinicUserClinicStock> ClinicUserClinicStocks { get; set; }
        public DbSet<ClinicUserRelatedClinic> ClinicUserRelatedClinics { get; set; }

        // Tuning lookups
        public DbSet<Country> Countries { get; set; }
        public DbSet<State> States { get; set; }
        public DbSet<Town> Towns { get; set; }
        public DbSet<Township> Townships { get; set; }
        public DbSet<BloodType> BloodTypes { get; set; }
        public DbSet<MaritalStatus> MaritalStatuses { get; set; }
        public DbSet<HeardAboutUs> HeardAboutUs { get; set; }

        // ClinicUserSection
        public DbSet<ClinicUserRefreshToken> ClinicUserRefreshTokens { get; set; }
        public DbSet<ClinicUserPermission> ClinicUserPermissions { get; set; }
        public DbSet<ClinicUserEditPermission> ClinicUserEditPermissions { get; set; }
        public DbSet<Module> Modules { get; set; }
        public DbSet<ClinicUserModule> ClinicUserModules { get; set; }
        public DbSet<ClinicUserMedicalOperationType> ClinicUserMedicalOperationTypes { get; set; }
    }
}
