using ElbeDor.Domain;

namespace ElbeDor.Services.HrDocumentAppliers;

public interface IHrDocumentStateApplier
{
    // Який тип кадрового документа обробляє цей клас
    DocumentType SupportedType { get; }

    // Змінює стан працівника згідно з документом
    void Apply(Employee employee, GeneratedDocument document);
}
