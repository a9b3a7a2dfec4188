/*
 * Computes ages in whole years, with -1 for a birth date after today, and the latest birth date
 * that still meets a minimum age.
 */
namespace OblaRo.Core;

public static class PosAgeCheck
{
    public static DateOnly BirthDateCutoff(DateOnly today, int minimumAge)
    {
        if (minimumAge is < 0 or > 130)
            throw new ArgumentOutOfRangeException(nameof(minimumAge));
        var cutoff = today.AddYears(-minimumAge);

        // Example: today 2025-02-28 and age 1 give 2024-02-28; Age counts 2024-02-29 as age 1, so
        // the cutoff moves to that day.
        if (cutoff.Month == 2 && cutoff.Day == 28 && DateTime.IsLeapYear(cutoff.Year)
            && Age(cutoff.AddDays(1), today) >= minimumAge)
            cutoff = cutoff.AddDays(1);
        return cutoff;
    }

    public static int Age(DateOnly birthDate, DateOnly today)
    {
        if (birthDate > today)
            return -1;
        int age = today.Year - birthDate.Year;
        return birthDate.AddYears(age) > today ? age - 1 : age;
    }
}
