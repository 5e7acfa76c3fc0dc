using GoldBox.Characters;

// goldbox-chars: the character manager's command line on the console; the exit code is Run's.
return new CharacterCli(Console.Out, Console.Error).Run(args);
