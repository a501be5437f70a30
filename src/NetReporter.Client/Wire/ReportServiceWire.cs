using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
namespace NetReporter.Client.Wire
{
    /// <summary>
    /// Render options shipped as <c>options</c> alongside the <c>templateJson</c> in
    /// <c>POST render/ad-hoc</c> and <c>POST render/ad-hoc/pages</c>. Every nullable here left null
    /// lets the server fall through to its option defaults.
    /// </summary>
    internal sealed record RenderOptionsRequest
    {
        public string? Format { get; init; }
        public bool? RenderBindingsAsExpressions { get; init; }
        public bool? DebugMode { get; init; }
        public int? MaxPages { get; init; }
        public int? MaxBindingDiagnostics { get; init; }
        public string? ValidationMode { get; init; } // None | Warn | Strict
        public string? Watermark { get; init; }
        public string? PdfConformance { get; init; } // Standard | Pdf21ISO | PdfA3
        public IReadOnlyList<PdfAttachmentRequest>? Attachments { get; init; }
        public bool? EmbedData { get; init; }
        public bool? EmbedIsdoc { get; init; }
        /// <summary>
        /// RenderOptionsRequest is a record, so its generated ToString prints this member through
        /// PdfEncryptionRequest.ToString. Logging the whole options record therefore still shows
        /// only masked passwords. Changing this type to a record would drop the override's
        /// protection unless ToString is kept.
        /// </summary>
        public PdfEncryptionRequest? Encryption { get; init; }
        public int? ImageDpi { get; init; }
        public string? ImageQuality { get; init; } // Original | Normal | Low
    }
    /// <summary>
    /// File to embed in rendered documents. Carries its own <see cref="Relationship"/>.
    /// Empty <paramref name="Relationship"/> or unknown values selects "Unspecified".
    /// </summary>
    internal sealed record PdfAttachmentRequest(
        string FileName,
        string ContentBase64,
        string? MimeType = null,
        string? Description = null,
        string? Relationship = null);
    /// <summary>
    /// PDF encryption settings. Passwords are masked in <see cref="ToString"/> so they
    /// never reach logs.
    /// </summary>
    internal sealed class PdfEncryptionRequest
    {
        /// <summary>
        /// Null and empty are distinct on the wire. Only null leaves the choice to the server
        /// defaults.
        /// </summary>
        public string? UserPassword { get; init; }
        public string? OwnerPassword { get; init; }
        public bool? AllowPrinting { get; init; }
        public bool? AllowContentExtraction { get; init; }
        public bool? AllowFillingForms { get; init; }
        public bool? AllowModification { get; init; }
        public bool? AllowAnnotation { get; init; }
        public bool? AllowAssembly { get; init; }
        public bool? EncryptMetadata { get; init; }

        /// <summary>
        /// This replaces the whole printed form, so the Allow* flags and EncryptMetadata are never
        /// shown either. A member added later stays out of logs unless it is written into this
        /// string by hand.
        /// </summary>
        public override string ToString() => "PdfEncryptionRequest { UserPassword = ***, OwnerPassword = *** }";
    }
    /// <summary>
    /// The answer of <c>POST render/ad-hoc/pages</c>: the rendered
    /// output per page, with any binding diagnostics as a structured sibling.
    /// </summary>
    internal sealed record RenderPagesResponse(
        Guid JobId,
        string Format,
        string ContentType,
        bool IsBase64,
        IReadOnlyList<string> Pages,
        IReadOnlyList<RenderBindingDiagnosticResponse> BindingDiagnostics,
        int BindingDiagnosticsOmitted = 0);
    /// <summary>
    /// Machine-readable binding diagnostic from the inline render result.
    /// </summary>
    internal sealed record RenderBindingDiagnosticResponse(
        string Severity,
        string Message,
        string JsonPath,
        string? Code = null);
}
