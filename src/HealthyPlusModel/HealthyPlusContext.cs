using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.ExpenseSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.RealTimeSection;
using HealthyPlusModel.StockTransactionSection.Sales;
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

        // ClinicSection (with the other sections' sets its cash book and profit and loss report read)
        public DbSet<ClinicBank> ClinicBanks { get; set; }
        public DbSet<ClinicMoneyTransaction> ClinicMoneyTransactions { get; set; }
        public DbSet<ClinicBranchOperationBalance> ClinicBranchOperationBalances { get; set; }
        public DbSet<ClinicExpenseCategory> ClinicExpenseCategories { get; set; }
        public DbSet<ClinicExpenseCategoryItem> ClinicExpenseCategoryItems { get; set; }
        public DbSet<ClinicMoneyTransactionClinicExpenseCategoryItem> ClinicMoneyTransactionClinicExpenseCategoryItems { get; set; }
        public DbSet<VisitType> VisitTypes { get; set; }
        public DbSet<ClinicCompanyVisitType> ClinicCompanyVisitTypes { get; set; }
        public DbSet<Expense> Expenses { get; set; }
        public DbSet<OperationRecord> OperationRecords { get; set; }
        public DbSet<SalesBill> SalesBills { get; set; }
    }
}
