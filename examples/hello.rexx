/* hello.rexx: greets, then counts to three */
name = 'World'
SAY 'Hello,' name
count = 3
IF count > 2 THEN SAY 'Counting to' count
ELSE SAY 'Nothing to count'
DO i = 1 TO count
  SAY i
END
EXIT 0
