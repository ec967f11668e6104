/*
 * Upload form for a company's logo. The file is required, and CompanyId names the company.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace RenreRa.Web.Models;

public sealed class UploadCompanyLogoViewModel
{
    public long CompanyId { get; set; }

    [Required(ErrorMessage = "Choose a logo file to upload.")]
    public IFormFile? Logo { get; set; }
}
