; counts r1 down from 10 and keeps a running sum in memory
        DEF   SUM 0x80          ; data memory address of the sum
        DEF   STEP 1
start:  mov   r1, #10           ; decimal constant
        mov   r2, #0x00         ; hexadecimal constant
        mov   r3, #SUM
loop:   add   r2, r1
        sub   r1, #STEP
        jnz   loop
        mov   SUM, r2           ; store through an address
        mov   r4, (r3)          ; load back through (r3)
        and   r4, #0b00001111   ; binary constant
        sl0   r4
        jsr   done              ; a label used before its line
        jmp   start
done:   rts
