/*
 * Records for single lottery tickets and whole books. For example, game 101, book 0042, number 007
 * give Code "1010042007" and Label "101-0042-007".
 */
using System;

namespace OblaRo.Core;

public sealed record LotteryTicket(
    string Game,
    string Book,
    string Number,
    string Description,
    decimal Value,
    DateTime? ReceivedOn,
    DateTime? SoldOn,
    bool Available)
{
    public string Code => Game + Book + Number;
    public string Label => $"{Game}-{Book}-{Number}";
}

public sealed record LotteryBook(
    string Game,
    string Book,
    string Description,
    decimal Value,
    int First,
    int Last,
    DateTime ReceivedOn);
