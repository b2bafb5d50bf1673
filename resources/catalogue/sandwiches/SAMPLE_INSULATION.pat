*SAMPLE_INSULATION, Insulation cross lines
45, 0,0, 0,1
135, 0,0, 0,1
