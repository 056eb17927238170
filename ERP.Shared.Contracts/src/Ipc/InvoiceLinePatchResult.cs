using System.Collections.Generic;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// RPC 응답: invoice_line_patch 실행 결과.
///
/// dry-run 단계에서도 Found / InvoiceRef / Accounted / Changes / Checks 가 채워지며,
/// Apply 단계(미구현)가 들어오면 Written / WrittenFields / SkippedFields 가 추가로 채워진다.
/// </summary>
/// <param name="Success">요청 자체 처리 성공 여부 (예외 없이 진행됐는지). false 면 ErrorMessage 에 사유.</param>
/// <param name="Found">어떤 invoice/StLine/emp 가 매칭되었는지 여부.</param>
/// <param name="InvoiceRef">매칭된 Invoice.ref (미발견 시 null).</param>
/// <param name="InvoiceNumber">매칭된 TrNumber (표시용).</param>
/// <param name="TrCode">매칭된 invoice 의 TrCode (표시용).</param>
/// <param name="Accounted">회계 확정 여부 (v_Invoices_works_comp.Accounted).</param>
/// <param name="DryRun">요청의 DryRun 반영 값 (true = DB 변경 없음).</param>
/// <param name="Written">이번 호출에서 StLine UPDATE 가 실제로 수행됐는지.</param>
/// <param name="AutoReverted">본 세션에서 예전에 STAMP-PATCH 했던 StLine 을 재패치 직전에 NULL 로 되돌렸는지 (Apply 시).</param>
/// <param name="LineMatch">StLine 매칭 결과: "none" | "unique" | "multiple" | "ambiguous"(ref 매칭 후보 중 EMP 로 좁힘 실패).</param>
/// <param name="Changes">입력 정상화로 만들어진 모든 필드 변경 기록.</param>
/// <param name="Checks">전제조건 검사 라벨 목록 (예: "LINEMATCH=unique").</param>
/// <param name="WrittenFields">실제로 UPDATE 된 StLine 필드명 (DryRun 이면 항상 비어있음).</param>
/// <param name="SkippedFields">사용자가 명시했으나 Apply 단계 미구현 등으로 SKIP 된 필드명.</param>
/// <param name="HeaderProject">v_Invoices_works_comp.Project (참고용; PJT 는 헤더값을 덮어쓰지 않음).</param>
/// <param name="ErrorMessage">실패 시 사용자에게 보여줄 사유 (Success=false 일 때만 채워짐).</param>
public sealed record InvoiceLinePatchResult
{
    /// <summary>
    /// Only Success and Changes are required, so a failure reply still carries a change list,
    /// possibly empty, and every other field falls back to its default.
    /// </summary>
    public required bool Success { get; init; }
    public bool Found { get; init; }
    /// <summary>
    /// Null when nothing matched, so check Found before using the reference; TrCode then reads 0
    /// rather than null.
    /// </summary>
    public long? InvoiceRef { get; init; }
    public string? InvoiceNumber { get; init; }
    public int TrCode { get; init; }
    public bool Accounted { get; init; }
    public bool DryRun { get; init; }
    public bool Written { get; init; }
    public bool AutoReverted { get; init; }
    /// <summary>
    /// Left null when matching never ran, which is distinct from the "none" outcome.
    /// </summary>
    public string? LineMatch { get; init; }
    public required IReadOnlyList<InvoiceLineFieldChange> Changes { get; init; }
    /// <summary>
    /// The list fields default to empty arrays, so readers can iterate without null checks when the
    /// sender omits them.
    /// </summary>
    public IReadOnlyList<string> Checks { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// Stays empty whenever DryRun is true; a non-empty list means Written should also be true.
    /// </summary>
    public IReadOnlyList<string> WrittenFields { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> SkippedFields { get; init; } = System.Array.Empty<string>();
    public string? HeaderProject { get; init; }
    public string? ErrorMessage { get; init; }
}
