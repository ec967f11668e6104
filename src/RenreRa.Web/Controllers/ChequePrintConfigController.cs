/*
 * Stores and previews the print position of each cheque field for each bank account of the current
 * company. The bank accounts are the company's ledgers of type Bank, and every action works only
 * from that list. Configure and Sample look up the requested ledger id in it and return 404 when
 * it is absent, so an id from another company or a non-bank ledger is refused. Configure shows the
 * form, prefilled when a layout exists, and its POST saves the layout and then redirects back to
 * the form. Sample needs a saved layout and draws it with fixed example values.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// Lets a user configure, per bank account, where each cheque field prints.
[Authorize(Policy = "permission:payment.create")]
public sealed class ChequePrintConfigController : Controller
{
    private readonly IChequePrintService _chequePrint;
    private readonly ICompanySetupService _companySetup;
    private readonly CompanyContext _companyContext;

    public ChequePrintConfigController(IChequePrintService chequePrint, ICompanySetupService companySetup, CompanyContext companyContext)
    {
        _chequePrint = chequePrint;
        _companySetup = companySetup;
        _companyContext = companyContext;
    }

    /// Lists the company's bank accounts together with their saved cheque layouts.
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Index is the only action that checks for a selected company before calling
        // GetBankLedgersAsync.
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        var bankLedgers = await GetBankLedgersAsync(cancellationToken);
        // All layouts are fetched in one call for the listed bank ledger ids. The view uses
        // ConfigByBank to show which accounts already have a layout.
        var configByBank = await _chequePrint.GetConfigsByBankLedgerIdsAsync(bankLedgers.Select(l => l.Id).ToList(), cancellationToken);
        ViewBag.ConfigByBank = configByBank;
        return View(bankLedgers);
    }

    [HttpGet]
    public async Task<IActionResult> Configure(long bankLedgerId, CancellationToken cancellationToken)
    {
        var bankLedgers = await GetBankLedgersAsync(cancellationToken);
        var bank = bankLedgers.FirstOrDefault(l => l.Id == bankLedgerId);
        // A ledger id that is not one of this company's bank ledgers gets a 404 before any layout
        // is read.
        if (bank is null)
        {
            return NotFound();
        }
        var config = await _chequePrint.GetConfigAsync(bankLedgerId, cancellationToken);
        var model = new ChequePrintConfigFormViewModel
        {
            BankLedgerId = bankLedgerId,
            BankLedgerName = bank.Name,
            HasExistingConfig = config is not null
        };
        // With no saved layout, the position and size fields keep their view-model defaults.
        if (config is not null)
        {
            model.DateX = config.DateX;
            model.DateY = config.DateY;
            model.PayeeX = config.PayeeX;
            model.PayeeY = config.PayeeY;
            model.AmountWordsX = config.AmountWordsX;
            model.AmountWordsY = config.AmountWordsY;
            model.AmountWordsLine2Y = config.AmountWordsLine2Y;
            model.AmountFiguresX = config.AmountFiguresX;
            model.AmountFiguresY = config.AmountFiguresY;
            model.AcPayeeX = config.AcPayeeX;
            model.AcPayeeY = config.AcPayeeY;
            model.ChequeWidthMm = config.ChequeWidthMm;
            model.ChequeHeightMm = config.ChequeHeightMm;
        }
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Configure(ChequePrintConfigFormViewModel model, CancellationToken cancellationToken)
    {
        var bankLedgers = await GetBankLedgersAsync(cancellationToken);
        // The posted BankLedgerId is checked again against the current bank ledgers, because the
        // form value is not tied to what the GET request showed.
        if (!bankLedgers.Any(l => l.Id == model.BankLedgerId))
        {
            return NotFound();
        }

        // The same call saves a first layout or replaces an existing one for this bank ledger.
        // Every position field and both cheque dimensions are copied from the form.
        await _chequePrint.UpsertConfigAsync(model.BankLedgerId, new UpsertChequePrintConfigRequest
        {
            DateX = model.DateX, DateY = model.DateY, PayeeX = model.PayeeX, PayeeY = model.PayeeY,
            AmountWordsX = model.AmountWordsX, AmountWordsY = model.AmountWordsY, AmountWordsLine2Y = model.AmountWordsLine2Y,
            AmountFiguresX = model.AmountFiguresX, AmountFiguresY = model.AmountFiguresY,
            AcPayeeX = model.AcPayeeX, AcPayeeY = model.AcPayeeY,
            ChequeWidthMm = model.ChequeWidthMm, ChequeHeightMm = model.ChequeHeightMm
        }, cancellationToken);

        TempData["Success"] = "Saved. Print the sample and check alignment against a real cheque before using it for a real payment.";
        // Redirecting back to the GET form means a page refresh does not post the form again. The
        // success message is carried across the redirect in TempData.
        return RedirectToAction(nameof(Configure), new { bankLedgerId = model.BankLedgerId });
    }

    /// Renders a sample cheque with dummy values using the saved layout of this account.
    public async Task<IActionResult> Sample(long bankLedgerId, CancellationToken cancellationToken)
    {
        var bankLedgers = await GetBankLedgersAsync(cancellationToken);
        if (!bankLedgers.Any(l => l.Id == bankLedgerId))
        {
            return NotFound();
        }

        var config = await _chequePrint.GetConfigAsync(bankLedgerId, cancellationToken);
        // A sample cannot be drawn without positions, so the user is sent back to Configure with
        // an error message.
        if (config is null)
        {
            TempData["Error"] = "Save the layout first.";
            return RedirectToAction(nameof(Configure), new { bankLedgerId });
        }

        // The shared cheque view is rendered with a fixed payee, an amount of 12345.00 and today's
        // date. IsSample is set to true so the view knows this is a preview.
        return View("~/Views/Shared/ChequePrint.cshtml", new ChequePrintViewModel
        {
            Config = config,
            PayeeName = "SAMPLE PAYEE NAME",
            Amount = 12345.00m,
            PaymentDate = DateOnly.FromDateTime(DateTime.Today),
            IsSample = true,
            Title = "Cheque Print Sample"
        });
    }

    private async Task<List<RenreRa.Application.DTOs.Masters.LedgerDto>> GetBankLedgersAsync(CancellationToken cancellationToken)
    {
        var ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId!.Value, cancellationToken);
        // Only ledgers whose LedgerType is Bank count as bank accounts in this controller.
        return ledgers.Where(l => l.LedgerType == LedgerType.Bank).ToList();
    }
}
