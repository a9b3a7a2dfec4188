/*
 * Immutable records for a closeout report: name lists for departments and for sections, where each
 * section holds its department's id.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.Core;

public sealed record CloseoutDepartmentName(int Id, string Name);
public sealed record CloseoutSectionName(int Id, int Department, string Name);
public sealed record CloseoutDepartmentNames(IReadOnlyList<CloseoutDepartmentName> Departments, IReadOnlyList<CloseoutSectionName> Sections);

/// <summary>
/// One day's totals for a section, carrying both ids and both names.
/// </summary>
public sealed record CloseoutDepartmentRow(int Section, string SectionName, int Department, string DepartmentName, DateOnly Date, decimal Quantity, decimal Cost, decimal Tax, decimal Price, decimal Total);
