/*
 * Server replacement (stub): money, as MoneyPage calls it. Cash/bank accounts (list, add, edit,
 * retire), collecting customer debts and paying supplier debts with their payment history, and
 * expense slips paid from an account. Every movement goes through BizData.MoveMoney, so account
 * balances, the cash-flow report and the dashboard follow.
 */
using System.Text.Json;
using WelraRex.Core.Api;
using WelraRex.Core.Models;

namespace WelraRex.Server;

public static class MoneyEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/accounts", (Ctx c) => Api.Ok(new AccountsWrap
        {
            Accounts = c.Data.Accounts.Where(a => !c.Data.RetiredAccounts.Contains(a.Id)).ToList(),
        }));
        api.MapPost("/accounts", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var a = EditAccount(c.Data, new AccountItem { Id = Api.NewId(), OpeningBalance = b.Num("opening_balance") }, b);
            a.CurrentBalance = a.OpeningBalance;
            c.Data.Accounts.Add(a);
            return Api.Ok(new { id = a.Id });
        });
        api.MapPut("/accounts/{id}", (Ctx c, string id, JsonElement b) =>
        {
            // The opening balance cannot change here: the form hides it and sends the old value.
            EditAccount(c.Data, c.Data.Account(id), b);
            return Api.Ok();
        });
        api.MapDelete("/accounts/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var a = c.Data.Account(id);
            if (c.Data.Accounts.Count(x => !c.Data.RetiredAccounts.Contains(x.Id)) == 1)
                throw Api.Invalid("Cần giữ lại ít nhất một tài khoản quỹ.");
            c.Data.RetiredAccounts.Add(a.Id);
            if (a.IsDefault) { a.IsDefault = false; c.Data.Account(null).IsDefault = true; }
            return Api.Ok();
        });

        api.MapPost("/receivables/collect", (Ctx c, JsonElement b) =>
        {
            var cu = c.Data.Customer(b.Str("customer_id")) ?? throw Api.Invalid("Vui lòng chọn khách hàng.");
            var amount = Amount(b, cu.ReceivableBalance, "thu");
            c.Data.Collected.Add(Pay(c, b, amount, amount, cu.Name, "receivable", "Thu nợ " + cu.Name));
            cu.ReceivableBalance -= amount;
            return Api.Ok();
        });
        api.MapPost("/payables/pay", (Ctx c, JsonElement b) =>
        {
            var su = c.Data.Supplier(b.Str("supplier_id")) ?? throw Api.Invalid("Vui lòng chọn nhà cung cấp.");
            var amount = Amount(b, su.PayableBalance, "trả");
            c.Data.PaidOut.Add(Pay(c, b, amount, -amount, su.Name, "payable", "Trả nợ " + su.Name));
            su.PayableBalance -= amount;
            return Api.Ok();
        });
        api.MapGet("/receivables/history", (Ctx c) => Api.Ok(new HistoryWrap { History = c.Data.Collected }));
        api.MapGet("/payables/history", (Ctx c) => Api.Ok(new HistoryWrap { History = c.Data.PaidOut }));

        api.MapGet("/expenses", (Ctx c) => Api.Ok(new ExpensesWrap
        {
            Expenses = c.Data.Expenses.OrderByDescending(e => e.CreatedAt).ToList(),
        }));
        api.MapPost("/expenses", (Ctx c, JsonElement b) =>
        {
            var e = new ExpenseRow { Id = Api.NewId(), CreatedAt = DateTimeOffset.Now };
            EditExpense(c.Data, e, b);
            e.ExpenseNo = c.Data.NextNumber("PC");
            c.Data.Expenses.Add(e);
            c.Data.Activity("expense", e.Title, e.Total, e.Status);
            return Api.Ok(new { id = e.Id });
        });
        api.MapPut("/expenses/{id}", (Ctx c, string id, JsonElement b) =>
        {
            EditExpense(c.Data, Expense(c, id), b);
            return Api.Ok();
        });
        api.MapDelete("/expenses/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var e = Expense(c, id);
            c.Data.Unpay(e);
            c.Data.Expenses.Remove(e);
            return Api.Ok();
        });
    }

    private static AccountItem EditAccount(BizData d, AccountItem a, JsonElement b)
    {
        a.Name = b.StrOrNull("name") ?? throw Api.Invalid("Vui lòng nhập tên tài khoản.");
        a.Type = b.Str("type", "cash");
        a.BankName = b.Str("bank_name").Trim();
        a.BankAccountNo = b.Str("bank_account_no").Trim();
        // One default at a time; unticking the only default keeps it.
        if (!b.Bool("is_default")) return a;
        foreach (var x in d.Accounts) x.IsDefault = false;
        a.IsDefault = true;
        return a;
    }

    /// <summary>The amount of a debt payment: above zero and at most the debt.</summary>
    private static double Amount(JsonElement b, double debt, string verb)
    {
        var amount = b.Num("amount");
        if (amount <= 0) throw Api.Invalid($"Số tiền {verb} phải lớn hơn 0.");
        if (amount > debt) throw Api.Invalid($"Số tiền {verb} không được lớn hơn số đang nợ.");
        return amount;
    }

    /// <summary>Moves a debt payment through the account and gives its history row.</summary>
    private static PaymentHistoryRow Pay(Ctx c, JsonElement b, double amount, double move, string partner, string kind, string title)
    {
        var method = b.Str("method", "cash");
        var acc = c.Data.MoveMoney(b.Str("account_id"), move, kind, title, method);
        c.Data.Activity(kind, title, amount, "paid");
        return new PaymentHistoryRow
        {
            When = DateTimeOffset.Now, Partner = partner, AccountName = acc.Name, Amount = amount, Method = method, Note = b.Str("note").Trim(),
        };
    }

    private static ExpenseRow Expense(Ctx c, string id)
        => c.Data.Expenses.FirstOrDefault(e => e.Id == id) ?? throw Api.NotFound("Không tìm thấy phiếu chi.");

    /// <summary>
    /// Fills an expense from the form (new, or edited after putting its old payment back) and takes
    /// what was paid out of the chosen account.
    /// </summary>
    private static void EditExpense(BizData d, ExpenseRow e, JsonElement b)
    {
        var title = b.StrOrNull("title") ?? throw Api.Invalid("Vui lòng nhập nội dung chi.");
        double sub = b.Num("subtotal_amount"), tax = b.Num("tax_amount"), paid = b.Num("paid_amount");
        if (sub <= 0) throw Api.Invalid("Số tiền phải lớn hơn 0.");
        if (paid > sub + tax) throw new ApiError(400, ApiErrorCodes.PaymentExceedsTotal, "Số tiền đã trả không được lớn hơn tổng chi phí.");
        var acc = paid > 0 ? d.Account(b.Str("account_id")) : null;
        d.Unpay(e);
        (e.Title, e.Subtotal, e.TaxAmount, e.Total, e.Paid) = (title, sub, tax, sub + tax, paid);
        e.Status = paid >= e.Total ? "paid" : paid > 0 ? "partial" : "unpaid";
        e.CategoryName = b.Str("category_name").Trim();
        e.Note = b.Str("note").Trim();
        (e.AccountId, e.Method) = (b.Str("account_id"), b.Str("method", "cash"));
        d.ExpenseAccounts[e.Id] = acc is null ? "" : d.MoveMoney(acc.Id, -paid, "expense", title, e.Method).Id;
    }
}

public sealed partial class BizData
{
    public List<PaymentHistoryRow> Collected { get; } = new();
    public List<PaymentHistoryRow> PaidOut { get; } = new();
    public List<ExpenseRow> Expenses { get; } = new();
    /// <summary>Expense id → the account its paid amount came from.</summary>
    public Dictionary<string, string> ExpenseAccounts { get; } = new();

    /// <summary>Puts an expense's paid amount back into its account, retired or not.</summary>
    public void Unpay(ExpenseRow e)
    {
        if (e.Paid <= 0 || Accounts.FirstOrDefault(a => a.Id == ExpenseAccounts.GetValueOrDefault(e.Id)) is not { } acc) return;
        acc.CurrentBalance += e.Paid;
        Moves.Add(new MoneyMove(DateTimeOffset.Now, acc.Id, e.Paid, "expense", e.Title));
    }
}
