/*
 * Names the template files behind generated documents: Word .docx files for HR orders and
 * certificates, Excel .xlsx files for primary documents and income books. Each value is a bare
 * file name with its extension and no folder, so it must match the template file exactly. Several
 * names line up with DocumentType members, but only by name, and not every DocumentType member has
 * a template here.
 */
namespace ElbeDor.Domain
{
    public static class DocTemplateNames
    {
        // Кадрові документи (Word)
        public const string HireOrder = "HireOrderDocxService.docx";
        public const string HireStatement = "HireStatementTemplate.docx";
        public const string HireContract = "HireContractTemplate.docx";
        public const string DismissalOrder = "DismissalOrderTemplate.docx";
        public const string DismissalStatement = "DismissalStatementTemplate.docx";
        public const string VacationOrder = "VacationOrderTemplate.docx";
        public const string VacationStatement = "VacationStatementTemplate.docx";
        public const string AlimonyOrder = "AlimonyOrderTemplate.docx";
        public const string AlimonyStopOrder = "AlimonyStopOrderTemplate.docx";
        public const string SalaryIncreaseOrder = "SalaryIncreaseOrderTemplate.docx";
        public const string TransferOrder = "TransferOrderTemplate.docx";

        // Довідки для посольств та соцслужб (Word)
        public const string SalaryCertificate = "SalaryCertificateTemplate.docx";
        public const string IncomeCertificateSubsidy = "IncomeCertificateSubsidyTemplate.docx";
        public const string InsuranceCertificate = "InsuranceCertificateTemplate.docx";       
        public const string EmployeeP2 = "EmployeeP2Template.docx";
        public const string TimeSheetP5 = "TimeSheetP5Template.docx";
        public const string CashPaymentStatement = "CashPaymentStatementTemplate.docx";

        // Первинні документи (Excel)
        public const string ActExcel = "ActTemplate.xlsx";
        public const string InvoiceExcel = "InvoiceTemplate.xlsx";
        public const string WaybillExcel = "WaybillTemplate.xlsx";

        // Книги та звітність
        public const string IncomeBookExcel = "IncomeBookTemplate.xlsx";
        public const string IncomeBookDailyExcel = "IncomeBookDailyTemplate.xlsx";
        public const string GeneralTaxBookExcel = "GeneralTaxBookTemplate.xlsx";
    }
}
