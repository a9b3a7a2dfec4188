namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
}
