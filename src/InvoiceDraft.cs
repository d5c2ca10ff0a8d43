/*
 * Parses a JSON invoice request into an immutable draft and throws AgentError at the first value
 * that breaks a rule. Parse checks the header fields first, then builds each line through the
 * Number and Id helpers while adding to a running total. Preview only reports the validated
 * figures with fixed uncommitted flags.
 */
using System.Globalization;

namespace QuameRo;

/// <summary>Strict representation of an unpersisted invoice request.</summary>
public sealed record InvoiceDraft(DateTime Date, int CustomerId, int FiscalYearId, int SaleTypeId, string Description, IReadOnlyList<InvoiceLine> Lines, decimal Total)
{
    /// <summary>
    /// A key that is absent or holds JSON null returns 0 only when optional. Otherwise the value
    /// must parse with an invariant culture and a plain decimal point: thousands separators and
    /// exponents fail, and negatives are rejected.
    /// </summary>
    private static decimal Number(System.Text.Json.Nodes.JsonObject p, string key, bool optional = false)
    {
        if (p[key] is null && optional) return 0;
        if (!decimal.TryParse(p[key]?.ToString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) || v < 0) throw new AgentError("مقدار " + key + " باید عدد نامنفی و بدون جداکننده باشد");
        return v;
    }
    private static int Id(System.Text.Json.Nodes.JsonObject p, string key)
    {
        if (!int.TryParse(p[key]?.ToString(), out var v) || v <= 0) throw new AgentError("شناسه " + key + " معتبر نیست");
        return v;
    }
    public static InvoiceDraft Parse(System.Text.Json.Nodes.JsonObject p)
    {
        // The format must match exactly, and years before 1900 are rejected.
        if (!DateTime.TryParseExact(p["date"]?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date.Year < 1900) throw new AgentError("تاریخ فاکتور باید میلادی و به شکل yyyy-MM-dd باشد");
        if (p["currency"]?.ToString() != "IRR") throw new AgentError("واحد مبلغ را صریح IRR بفرستید؛ تبدیل تومان باید پیش از ارسال انجام شود");
        // The key may be omitted, or its value must render as the text false; any other value is
        // refused.
        if (p["postVoucher"] is not null && p["postVoucher"]!.ToString() != "false") throw new AgentError("ثبت سند مستقل بخشی از درخواست فاکتور نیست");
        if (p["items"] is not System.Text.Json.Nodes.JsonArray arr || arr.Count < 1 || arr.Count > 1000) throw new AgentError("فاکتور باید بین ۱ تا ۱۰۰۰ ردیف داشته باشد");
        var lines = new List<InvoiceLine>(); decimal total = 0;
        // Decimal overflow from multiplying or summing is rethrown as an AgentError.
        try
        {
            foreach (var node in arr)
            {
                if (node is not System.Text.Json.Nodes.JsonObject o) throw new AgentError("ردیف فاکتور نامعتبر است");
                var q = Number(o, "quantity"); if (q <= 0) throw new AgentError("مقدار کالا باید بیشتر از صفر باشد");
                var fee = Number(o, "fee"); var discount = Number(o, "discount", true); var add = Number(o, "addition", true); var tax = Number(o, "tax", true); var duty = Number(o, "duty", true);
                // For example, quantity 2, fee 1500, discount 500 and tax 90 give gross 3000 and a
                // line of 2590. A discount above 3000 would be refused.
                var gross = q * fee; if (discount > gross) throw new AgentError("تخفیف از مبلغ ردیف بیشتر است");
                // For example, quantity 3 at fee 0.5 gives 1.5, which is rejected instead of
                // rounded.
                var line = gross - discount + add + tax + duty; if (decimal.Truncate(line) != line) throw new AgentError("مبلغ نهایی ردیف باید ریال کامل باشد؛ گردکردن خودکار انجام نمی شود");
                // itemId is required, but stockId is checked only when the key is present. Both
                // IDs are parsed after the amounts, so an amount error for a line is reported
                // before a bad ID on that line.
                total += line; lines.Add(new InvoiceLine(Id(o, "itemId"), o["stockId"] is null ? null : Id(o, "stockId"), q, fee, discount, add, tax, duty, line));
            }
        }
        catch (OverflowException) { throw new AgentError("مبلغ فاکتور خارج از محدوده است"); }
        // The header IDs are checked only after every line passes, and a missing description
        // becomes empty.
        return new InvoiceDraft(date, Id(p, "customerId"), Id(p, "fiscalYearId"), Id(p, "saleTypeId"), p["description"]?.ToString() ?? "", lines, total);
    }
    /// <summary>
    /// Gives only the line count, not the lines themselves.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject Preview() => new()
    {
        ["status"] = "requires_validation", ["committed"] = false, ["operation"] = "sales_invoice", ["separateVoucherRequested"] = false,
        ["date"] = Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["currency"] = "IRR", ["customerId"] = CustomerId, ["fiscalYearId"] = FiscalYearId, ["saleTypeId"] = SaleTypeId,
        ["lineCount"] = Lines.Count, ["total"] = Total,
        ["note"] = "اطلاعات فاکتور اعتبارسنجی شد؛ هنوز هیچ فاکتور، سند یا گردش انباری ثبت نشده است. ثبت نهایی این نسخه نیازمند تایید تطبیق با نرم افزار حسابداری است."
    };
}
