/*
 * Tracks the active company and the list it is chosen from, saving the active id under the
 * "active_company_id" preference so the choice survives restarts. Initialize restores the saved id
 * if it is in the list, and otherwise falls back to the first company. SetCompany switches only to
 * a listed company that differs from the current one. RefreshList drops archived companies and
 * keeps the current selection while it is still present. Reset clears everything. Each path leaves
 * the stored preference matching CurrentCompany and raises OnCompanyChanged when the selection may
 * have changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeDor.Domain;
using Microsoft.Maui.Storage;

namespace ElbeDor.Services;

public class CompanyContextService
{
    public Company? CurrentCompany { get; private set; }
    public List<Company> AvailableCompanies { get; private set; } = new();

    public int? CurrentCompanyId => CurrentCompany?.Id;
    public bool HasCompanies => AvailableCompanies.Count > 0;

    /// <summary>
    /// Invoked synchronously by NotifyStateChanged; handlers are expected to read CurrentCompany
    /// themselves.
    /// </summary>
    public event Action? OnCompanyChanged;

    /// <summary>
    /// Инициализация: загружает сохраненную компанию из Preferences и фиксирует список компаний.
    /// </summary>
    public void Initialize(List<Company> companies)
    {
        AvailableCompanies = companies ?? new List<Company>();
        
        // 0 is returned when nothing is stored, and the savedId > 0 check treats it as no saved
        // selection.
        var savedId = Preferences.Default.Get("active_company_id", 0);
        
        // Unlike RefreshList, archived companies are not filtered out here.
        if (savedId > 0 && AvailableCompanies.Any(c => c.Id == savedId))
        {
            CurrentCompany = AvailableCompanies.First(c => c.Id == savedId);
        }
        else
        {
            CurrentCompany = AvailableCompanies.FirstOrDefault();
            if (CurrentCompany != null)
            {
                Preferences.Default.Set("active_company_id", CurrentCompany.Id);
            }
            else
            {
                Preferences.Default.Remove("active_company_id");
            }
        }
        
        NotifyStateChanged();
    }

    /// <summary>
    /// Смена компании (без перезагрузки страницы).
    /// </summary>
    public void SetCompany(int companyId)
    {
        var company = AvailableCompanies.FirstOrDefault(c => c.Id == companyId);
        // Unknown ids and re-selecting the current company are no-ops, so no event fires.
        if (company != null && CurrentCompany?.Id != company.Id)
        {
            CurrentCompany = company;
            Preferences.Default.Set("active_company_id", company.Id);
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Обновляет фоновые данные и гарантирует актуальность выбранной компании.
    /// </summary>
    public void RefreshList(List<Company> companies)
    {
        AvailableCompanies = companies?.Where(c => !c.IsArchived).ToList() ?? new List<Company>();
        
        // Captured before replacement so the change check at the end works. For example, if
        // company 5 is current but archived, the first remaining company is chosen, 5 differs from
        // it, and the event fires.
        var oldId = CurrentCompany?.Id;
        if (CurrentCompany != null)
        {
            // The lambda reads the old CurrentCompany before the assignment completes.
            CurrentCompany = AvailableCompanies.FirstOrDefault(x => x.Id == CurrentCompany.Id) 
                             ?? AvailableCompanies.FirstOrDefault();
        }
        else
        {
            CurrentCompany = AvailableCompanies.FirstOrDefault();
        }
        
        if (CurrentCompany != null)
        {
            Preferences.Default.Set("active_company_id", CurrentCompany.Id);
        }
        else
        {
            Preferences.Default.Remove("active_company_id");
        }
        
        if (oldId != CurrentCompany?.Id)
        {
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Полностью сбрасывает контекст (например, при полном Logout).
    /// </summary>
    public void Reset()
    {
        CurrentCompany = null;
        AvailableCompanies = new List<Company>();
        Preferences.Default.Remove("active_company_id");
        NotifyStateChanged();
    }

    private void NotifyStateChanged()
    {
        OnCompanyChanged?.Invoke();
    }
}
